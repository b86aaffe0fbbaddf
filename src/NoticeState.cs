using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// One order of the dispatch page's message, read from its keys id, status, shop_name, phone,
/// qianchuan_id and task.
/// </summary>
internal sealed class DispatchOrder
{
    public string Id, Status, Shop, Phone, Qianchuan, Task;
    /// <summary>
    /// The value as invariant text, so the JSON number 1 gives "1"; "" when it is missing or null.
    /// </summary>
    public static string Str(IDictionary<string, object> values, string key)
    {
        object value;
        return values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
    }
}

/// <summary>
/// The signed-in account, its orders waiting for a popup, and the order ids already shown, kept per
/// account.
/// </summary>
internal sealed class NoticeState
{
    private readonly Dictionary<string, HashSet<string>> seen = new Dictionary<string, HashSet<string>>();
    public string Username { get; private set; } = "";
    public string Name { get; private set; } = "";
    public List<DispatchOrder> Queue { get; } = new List<DispatchOrder>();

    /// <summary>
    /// True only for a "dispatch-notices" object; its orders are the pending ones. An empty username
    /// means the page is signed out.
    /// </summary>
    public static bool Parse(string json, out string username, out string name, out List<DispatchOrder> orders)
    {
        username = name = ""; orders = new List<DispatchOrder>();
        IDictionary<string, object> message;
        try { message = new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>; }
        catch { return false; }
        if (message == null || DispatchOrder.Str(message, "type") != "dispatch-notices") return false;
        username = DispatchOrder.Str(message, "username"); name = DispatchOrder.Str(message, "name");
        object list;
        if (message.TryGetValue("orders", out list) && list is object[] items)
        {
            foreach (object item in items)
            {
                var values = item as IDictionary<string, object>;
                if (values == null || DispatchOrder.Str(values, "status") != "pending") continue;
                orders.Add(new DispatchOrder { Id = DispatchOrder.Str(values, "id"), Status = "pending", Shop = DispatchOrder.Str(values, "shop_name"),
                    Phone = DispatchOrder.Str(values, "phone"), Qianchuan = DispatchOrder.Str(values, "qianchuan_id"), Task = DispatchOrder.Str(values, "task") });
            }
        }
        return true;
    }
    /// <summary>
    /// True when the username changed, and then the old account's queue is emptied.
    /// </summary>
    public bool Switch(string username, string name)
    {
        bool changed = username != Username;
        if (changed) Queue.Clear();
        Username = username; Name = name;
        return changed;
    }
    /// <summary>
    /// Queues each pending order not yet shown to the account and not yet queued; queued orders that
    /// are no longer pending are dropped.
    /// </summary>
    public void Reconcile(List<DispatchOrder> pending)
    {
        Queue.RemoveAll(queued => !pending.Exists(order => order.Id == queued.Id));
        foreach (var order in pending)
            if (!WasSeen(Username, order.Id) && !Queue.Exists(queued => queued.Id == order.Id)) Queue.Add(order);
    }
    public DispatchOrder Take()
    {
        if (Queue.Count == 0) return null;
        DispatchOrder order = Queue[0]; Queue.RemoveAt(0);
        return order;
    }
    public void MarkShown(DispatchOrder order)
    {
        HashSet<string> ids;
        if (!seen.TryGetValue(Username, out ids)) seen[Username] = ids = new HashSet<string>();
        ids.Add(order.Id);
    }
    public bool WasSeen(string username, string id) { HashSet<string> ids; return seen.TryGetValue(username, out ids) && ids.Contains(id); }
    public void Clear() { Username = Name = ""; Queue.Clear(); }
    /// <summary>
    /// Writes the shown ids per account as JSON, such as {"alice":["1"]}.
    /// </summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, new JavaScriptSerializer().Serialize(seen), Encoding.UTF8);
    }
    /// <summary>
    /// A missing file leaves the state as it is; a corrupt one throws.
    /// </summary>
    public void Load(string path)
    {
        if (!File.Exists(path)) return;
        var data = new JavaScriptSerializer().Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(path, Encoding.UTF8));
        seen.Clear();
        foreach (var entry in data) seen[entry.Key] = new HashSet<string>(entry.Value);
    }
}
