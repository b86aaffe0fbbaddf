using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The native notice for one order: a small TopMost window at the bottom right of the primary
/// screen's working area. 查看订单 opens the order through the callback and closes the notice.
/// </summary>
internal sealed class NoticePopup : Form
{
    private readonly string message;

    public NoticePopup(DispatchOrder order, string name, int count, Action open)
    {
        Text = "运营派单 · 新订单"; Icon = AppIcons.Window; Font = new Font("Microsoft YaHei UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; TopMost = true;
        ClientSize = new Size(360, 200); StartPosition = FormStartPosition.Manual;
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
        message = "新派单 · " + name + "\n\n店铺：" + order.Shop + "\n任务：" + order.Task + "\n电话：" + order.Phone + "\n千川ID：" + order.Qianchuan
            + (count > 0 ? "\n另有 " + count + " 单待接单" : "");
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var view = new Button { Text = "查看订单", AutoSize = true };
        view.Click += (s, e) => { open(); Close(); };
        var close = new Button { Text = "关闭", AutoSize = true };
        close.Click += (s, e) => Close();
        buttons.Controls.Add(view); buttons.Controls.Add(close);
        Controls.Add(buttons);
    }
    /// <summary>
    /// The text is painted by the form itself rather than by a child label, so DrawToBitmap's
    /// pictures of the notice hold it.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, message, Font, new Rectangle(12, 12, ClientSize.Width - 24, ClientSize.Height - 56), ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
    }
}
