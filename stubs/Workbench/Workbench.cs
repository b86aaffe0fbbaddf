// Stand-in for the workbench web site, which cannot be reached here: a small HttpListener server on
// 127.0.0.1 that serves the login page, the site's own home, the dispatch page with its desktop
// bridge script, and /api/notices, from a JSON data file read again on every request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class Workbench
{
    // One signed-in account for the whole server: the desktop program is its only client.
    static string signedIn;

    static void Main(string[] args)
    {
        string port = args.Length > 0 ? args[0] : "8765", data = args.Length > 1 ? args[1] : "stubs/Workbench/workbench.json";
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("workbench on http://127.0.0.1:" + port + "/");
        while (true)
        {
            var context = listener.GetContext();
            try { Serve(context, data); }
            catch (Exception error) { Console.WriteLine(error); context.Response.StatusCode = 500; }
            context.Response.Close();
        }
    }

    static void Serve(HttpListenerContext context, string data)
    {
        var request = context.Request; var response = context.Response;
        var json = new JavaScriptSerializer();
        var site = (IDictionary<string, object>)json.DeserializeObject(File.ReadAllText(data, Encoding.UTF8));
        var accounts = ((object[])site["accounts"]).Cast<IDictionary<string, object>>();
        var account = accounts.FirstOrDefault(a => (string)a["username"] == signedIn);
        string path = request.Url.AbsolutePath;
        if (path == "/login" && request.HttpMethod == "POST")
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in new StreamReader(request.InputStream).ReadToEnd().Split('&'))
                form[WebUtility.UrlDecode(pair.Split('=')[0])] = WebUtility.UrlDecode(pair.Substring(pair.IndexOf('=') + 1));
            account = accounts.FirstOrDefault(a => form.ContainsKey("username") && form.ContainsKey("password")
                && (string)a["username"] == form["username"] && (string)a["password"] == form["password"]);
            if (account == null) { Page(response, "登录", LoginForm("用户名或密码错误")); return; }
            signedIn = (string)account["username"];
            response.Redirect("/");
            return;
        }
        if (path == "/logout") { signedIn = null; response.Redirect("/login"); return; }
        if (path == "/login") { if (account != null) response.Redirect("/"); else Page(response, "登录", LoginForm("")); return; }
        if (path != "/" && path != "/dispatch" && path != "/api/notices") { response.StatusCode = 404; return; }
        var pending = account == null ? new List<IDictionary<string, object>>()
            : ((object[])site["orders"]).Cast<IDictionary<string, object>>().Where(o => (string)o["assignee"] == signedIn && (string)o["status"] == "pending").ToList();
        if (path == "/api/notices")
        {
            string body = json.Serialize(new Dictionary<string, object> { { "username", signedIn ?? "" }, { "name", account == null ? "" : account["name"] }, { "orders", pending } });
            Write(response, "application/json", body);
            return;
        }
        if (account == null) { response.Redirect("/login"); return; }
        string name = WebUtility.HtmlEncode((string)account["name"]);
        if (path == "/") { Page(response, "首页", "<p>" + name + "，欢迎回来</p><p><a href=\"/dispatch\">派单</a> · <a href=\"/logout\">退出登录</a></p>"); return; }
        string opened = request.QueryString["order"];
        if (opened != null) Console.WriteLine("open order " + opened + " for " + signedIn);
        var list = new StringBuilder();
        foreach (var order in pending)
            list.Append("<li" + ((string)order["id"] == opened ? " class=\"opened\"><b>已打开</b> " : ">") + WebUtility.HtmlEncode(order["id"] + " · " + order["shop_name"] + " · " + order["task"] + " · " + order["phone"]) + "</li>");
        Page(response, "派单", "<p>" + name + " · 待接单 " + pending.Count + " · <a href=\"/logout\">退出登录</a></p><ul>" + list + "</ul><script>"
            + "window.dispatchDesktopPoll=function(){return fetch('/api/notices').then(function(r){return r.json();}).then(function(d){"
            + "if(window.chrome&&chrome.webview)chrome.webview.postMessage({type:'dispatch-notices',username:d.username,name:d.name,orders:d.orders});return {ok:true};},"
            + "function(){return {ok:false};});};"
            + "window.dispatchOpenOrder=function(id){location.href='/dispatch?order='+encodeURIComponent(id);};"
            + "setInterval(window.dispatchDesktopPoll,15000);</script>");
    }

    static string LoginForm(string error)
    {
        return "<form method=\"post\" action=\"/login\"><p style=\"color:red\">" + error + "</p><p>用户名 <input name=\"username\"></p>"
            + "<p>密码 <input type=\"password\" name=\"password\"></p><button type=\"submit\">登录</button></form>";
    }

    static void Page(HttpListenerResponse response, string title, string body)
    {
        Write(response, "text/html; charset=utf-8", "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + title + " · 工作台</title>"
            + "<style>body{font-family:sans-serif;margin:24px}li.opened{background:#fe9}</style></head><body><h1>" + title + "</h1>" + body + "</body></html>");
    }

    static void Write(HttpListenerResponse response, string type, string body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        response.ContentType = type; response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
