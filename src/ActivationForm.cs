/*
 * A modal Windows Forms dialog checks a license key through a license client and reports the
 * outcome to its caller. The constructor builds the client and reads a saved key and a
 * configuration record, then creates the controls. On load, the form shows the machine code and
 * silently rechecks any saved key. Each verification updates the activated flag and the details
 * dictionary together, then refreshes the info label and title through UpdateStatus. A successful
 * button verification ends the dialog through Finish. After ShowActivation returns, callers read
 * GetResult, IsActivated and GetDetails, and closed-subscribers are invoked at most once per form
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

/// <summary>
/// VIP验证窗口
/// </summary>
internal sealed class ActivationForm:Form
{
    /// <summary>
    /// Only the constructor reads appId, appKey, appVersion, entries and timeout, to build the
    /// client. Owner is used by ShowActivation and remark by the Load handler.
    /// </summary>
    private string appId;
    private string appKey;
    private string appVersion;
    private Form owner;
    private Dictionary<string, LicenseEntry> entries;
    private int timeout;
    private string remark;

    private LicenseClient client;
    /// <summary>
    /// Starts as the key returned by client.bju(). If it is non-empty on load, it fills the key box
    /// and is rechecked. It becomes the trimmed text after a successful verify and is emptied after
    /// a failure or exception.
    /// </summary>
    private string savedKey;
    /// <summary>
    /// Re-read from the client after every failed verify. UpdateStatus falls back to its GetCount
    /// when no details are held.
    /// </summary>
    private ConfigurationRecord record;
    /// <summary>
    /// Written by the constructor and by Finish. Closing the window any other way leaves the
    /// constructor's value, which is the same string the cancel button passes.
    /// </summary>
    private string result;
    private bool activated = false;
    /// <summary>
    /// Kept in step with activated: it is non-null only after an enabled verification result, and
    /// it is reset to null on every failure path.
    /// </summary>
    private Dictionary<string, object> details = null;
    public string GetResult()
    {
        return result;
    }
    private void SetResult(string c){
        result = c;
    }
        
    public bool IsActivated()
    {
        return activated;
    }
    private void SetActivated(bool c){
        activated = c;
    }

    public Dictionary<string, object> GetDetails()
    {
        return details;
    }
    private void SetDetails(Dictionary<string, object> c){
        details = c;
    }


    /// <summary>
    /// A multicast delegate changed only through the compare-and-swap loops in AddClosed and
    /// RemoveClosed.
    /// </summary>
    private Action closed;
    /// <summary>
    /// A one-shot guard that is never reset, so Finish followed by OnFormClosing invokes
    /// subscribers once.
    /// </summary>
    private bool closedRaised;
    private System.ComponentModel.IContainer components = null;

    private TextBox machineCodeTextBox;
    private TextBox keyTextBox;
    private Label statusLabel;
    private Label infoLabel;
    private Label machineCodeLabel;
    private Label keyLabel;
    private Button copyButton;
    private Button verifyButton;
    private Button cancelButton;
    private Label remarkLabel;
    private LinkLabel firstLinkLabel;
    private Label contactLabel;
    private LinkLabel secondLinkLabel;

    /// <summary>
    /// 添加验证结束事件
    /// </summary>
    /// <param name="c">事件委托</param>
    public void AddClosed(Action c)
    {
        // Combines the handler onto a snapshot and publishes it only if closed still equals that
        // snapshot. Otherwise it retries with the value another thread stored, so concurrent
        // subscriptions are not lost.
        Action action2 = closed;
        Action action;
        do
        {
            action = action2;
            Action value = (Action)Delegate.Combine(action, c);
            action2 = Interlocked.CompareExchange(ref closed, value, action);
        }
        while (action2 != action);
    }

    /// <summary>
    /// 删除验证结束事件
    /// </summary>
    /// <param name="c">事件委托</param>
    public void RemoveClosed(Action c)
    {
        Action action2 = closed;
        Action action;
        do
        {
            action = action2;
            // Uses the same retry loop. Delegate.Remove returns the list unchanged when c is
            // absent, and null when the last handler is removed.
            Action value = (Action)Delegate.Remove(action, c);
            action2 = Interlocked.CompareExchange(ref closed, value, action);
        }
        while (action2 != action);
    }

    /// <summary>
    /// 初始化构造函数
    /// </summary>
    /// <param name="appId">应用ID</param>
    /// <param name="appKey">应用密钥</param>
    /// <param name="appVersion">应用版本</param>
    /// <param name="owner">父窗体</param>
    /// <param name="dics">xml验证方式字典</param>
    /// <param name="timeOut">请求超时时间</param>
    /// <param name="remark">备注文本</param>
    internal ActivationForm(string appId, string appKey, string appVersion, Form owner, Dictionary<string, LicenseEntry> dics, int timeOut, string remark)
    {
        this.appId = appId;
        this.appKey = appKey;
        this.appVersion = appVersion;
        this.owner = owner;
        entries = dics;
        timeout = timeOut;
        this.remark = remark;

        // The client is created before any control exists, and savedKey and record are read
        // immediately so the Load handler can use them.
        client = LicenseClientFactory.edn(this.appId, this.appKey, entries, timeout, this.appVersion);
        savedKey = client.bju();
        record = client.izb();

        SetResult(RuntimeProbe.zc(720572820));
        SetActivated(false);
        // 初始化时将用户信息变量设置为null
        SetDetails((Dictionary<string, object>)null);
        // Controls are built last, so the fields above are already set when Load fires.
        InitializeComponent();
    }

    private void ActivationForm_Load(object sender, EventArgs e)
    {
        machineCodeTextBox.Text = client.bjt();
        remarkLabel.Text = remark;

        // 加载完成后自动显示充值信息
        UpdateStatus();

        // 如果之前有过验证成功的记录且没有被清除，则尝试自动填充卡密并验证
        if (!string.IsNullOrEmpty(savedKey))
        {
            keyTextBox.Text = savedKey;
            // 不显示自动填充卡密的MessageBox弹窗
            CheckSavedKey();
        }
    }

    private void CopyButton_Click(object sender, EventArgs e)
    {
        // Copies the read-only machine code shown on load and confirms with an information box.
        Clipboard.SetText(machineCodeTextBox.Text);
        MessageBox.Show(RuntimeProbe.zc(720531466), RuntimeProbe.zc(720622498), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    private void VerifyButton_Click(object sender, EventArgs e)
    {
        // Trimming means whitespace-only input counts as empty. That input stops here with the
        // same text in the status label and in a warning box.
        string text = keyTextBox.Text.Trim();
        if (string.IsNullOrEmpty(text))
        {
            statusLabel.Text = RuntimeProbe.zc(720531567);
            MessageBox.Show(RuntimeProbe.zc(720531567), RuntimeProbe.zc(720531576), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return;
        }

        try{
            ConfigEntry iVerify = client.bjt(text, true);
            if (iVerify.IsEnabled()){
                statusLabel.Text = string.Format(RuntimeProbe.zc(720531533), iVerify.GetLabel());
                savedKey = text;
                // 验证成功后，设置 User=true 表示卡密登录，并保存用户信息
                SetActivated(true);
                SetDetails(iVerify.GetOptions());
                
                // 验证成功后，更新用户信息显示
                UpdateStatus();
                
                // Each of the three values falls back to the same placeholder string when its key
                // is absent from the options.
                string userType = iVerify.GetOptions().ContainsKey(RuntimeProbe.zc(720531548)) ? iVerify.GetOptions()[RuntimeProbe.zc(720531548)].ToString() : RuntimeProbe.zc(720586169);
                string expire = iVerify.GetOptions().ContainsKey(RuntimeProbe.zc(720531542)) ? iVerify.GetOptions()[RuntimeProbe.zc(720531542)].ToString() : RuntimeProbe.zc(720586169);
                string points = iVerify.GetOptions().ContainsKey(RuntimeProbe.zc(720532392)) ? iVerify.GetOptions()[RuntimeProbe.zc(720532392)].ToString() : RuntimeProbe.zc(720586169);
                
                string message = RuntimeProbe.zc(720532386);
                // The first comparison reuses the user-type key string as a value. A second known
                // value gets its own line, and any other type is formatted into the message.
                if (userType == RuntimeProbe.zc(720531548)) {
                    message += RuntimeProbe.zc(720532361);
                } else if (userType == RuntimeProbe.zc(720532460)) {
                    message += RuntimeProbe.zc(720532449);
                } else {
                    message += string.Format(RuntimeProbe.zc(720532426), userType);
                }
                message += string.Format(RuntimeProbe.zc(720532271), expire);
                message += string.Format(RuntimeProbe.zc(720532272), points);
                
                MessageBox.Show(message, RuntimeProbe.zc(720532249), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // Ends with a result string different from the cancel one, after activated and
                // details have been set.
                Finish(RuntimeProbe.zc(720593975));
                return;
            }

            // For a disabled result, the client's bjq.bts is called with an empty string, the key
            // and login state are cleared, and the record is refreshed before the display is
            // updated.
            client.bjq.bts(string.Empty);
            savedKey = string.Empty;
            // 验证失败时，确保 User=false，并清除用户信息为 null
            SetActivated(false);
            SetDetails((Dictionary<string, object>)null);
            
            record = client.izb();
            UpdateStatus();
            // The status and error box use the label from a second call with the same arguments,
            // not from iVerify.
            ConfigEntry fail = client.bjt(text, true);
            statusLabel.Text = string.Format(RuntimeProbe.zc(720532334), fail.GetLabel());
            MessageBox.Show(fail.GetLabel(), RuntimeProbe.zc(720532345), MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }catch (Exception ex){
            client.bjq.bts(string.Empty);
            string loginErrorMsg = string.Format(RuntimeProbe.zc(720532302), ex.Message);
            statusLabel.Text = string.Format(RuntimeProbe.zc(720532334), loginErrorMsg);
            savedKey = string.Empty;
            // 异常时也确保 User=false，并清除用户信息为 null
            SetActivated(false);
            SetDetails((Dictionary<string, object>)null);
            
            record = client.izb();
            UpdateStatus();
            MessageBox.Show(loginErrorMsg, RuntimeProbe.zc(720622466), MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }

    private void CancelButton_Click(object sender, EventArgs e)
    {
        Finish(RuntimeProbe.zc(720572820));
    }

    /// <summary>
    /// Each outcome writes the status label. Only an enabled result refreshes the info display. Any
    /// exception is turned into a status message and the logged-out state.
    /// </summary>
    private void CheckSavedKey()
    {
        try
        {
            if (!string.IsNullOrEmpty(savedKey))
            {
                ConfigEntry iVerify = client.bjt(savedKey, false);

                if (iVerify.IsEnabled())
                {
                    // 卡密有效，获取用户数据并显示
                    SetActivated(true); // 用户已登录
                    SetDetails(iVerify.GetOptions());
                    
                    UpdateStatus();
                    
                    statusLabel.Text = RuntimeProbe.zc(720532141);
                }
                else
                {
                    // 卡密无效
                    SetActivated(false); // 用户未登录
                    SetDetails((Dictionary<string, object>)null);
                    
                    statusLabel.Text = RuntimeProbe.zc(720532150);
                }
            }
            else
            {
                // 没有卡密记录，用户未登录
                SetActivated(false); // 用户未登录
                SetDetails((Dictionary<string, object>)null);
                
                // This is the same text InitializeComponent gives the status label at start.
                statusLabel.Text = RuntimeProbe.zc(720532205);
            }
        }
        catch (Exception)
        {
            // 验证过程中出现任何异常
            SetActivated(false); // 用户未登录
            SetDetails((Dictionary<string, object>)null);
            
            statusLabel.Text = RuntimeProbe.zc(720532214);
        }
    }

    /// <summary>
    /// Picks the info text by priority: user details first, then a positive record count, then a
    /// default. For example, with details null and GetCount() equal to 3, the count format is
    /// filled with 3.
    /// </summary>
    private void UpdateStatus()
    {
        try
        {
            // 更新充值信息显示
            if (GetDetails() != null)
            {
                string userType = GetDetails().ContainsKey(RuntimeProbe.zc(720531548)) ? GetDetails()[RuntimeProbe.zc(720531548)].ToString() : RuntimeProbe.zc(720586169);
                string expire = GetDetails().ContainsKey(RuntimeProbe.zc(720531542)) ? GetDetails()[RuntimeProbe.zc(720531542)].ToString() : RuntimeProbe.zc(720586169);
                
                // 去掉时间戳T后面的所有字符，只显示日期部分
                if (expire != RuntimeProbe.zc(720586169)) {
                    try {
                        // Keeps the text before the first 'T', so "abcTdef" becomes "abc". A value
                        // with no 'T' is kept whole, because Split always returns at least one
                        // element for a non-null string.
                        expire = expire.Split('T')[0];
                    } catch {
                        // 如果分割失败，保持原始值
                    }
                }
                
                if (userType == RuntimeProbe.zc(720531548)) {
                    infoLabel.Text = string.Format(RuntimeProbe.zc(720532183), expire);
                } else if (userType == RuntimeProbe.zc(720532460)) {
                    infoLabel.Text = string.Format(RuntimeProbe.zc(720531976), expire);
                } else {
                    infoLabel.Text = RuntimeProbe.zc(720532067);
                }
            }
            else if (record != null && record.GetCount() > 0)
            {
                infoLabel.Text = string.Format(RuntimeProbe.zc(720530856), record.GetCount());
            }
            else
            {
                infoLabel.Text = RuntimeProbe.zc(720530827);
            }
            
            // 窗口标题包含版本号，再加上用户信息
            this.Text = RuntimeProbe.zc(720530920) + AppVersion.GetVersionString() + RuntimeProbe.zc(720525004) + infoLabel.Text;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets the result before notifying, so subscribers that read GetResult see the new value.
    /// Close then reaches OnFormClosing, where RaiseClosed does nothing further.
    /// </summary>
    private void Finish(string wi)
    {
        SetResult(wi);
        RaiseClosed();
        Close();
    }

    /// <summary>
    /// Covers closes that skip Finish, such as the title-bar button, so subscribers are still
    /// notified.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        RaiseClosed();
        base.OnFormClosing(e);
    }

    private void RaiseClosed()
    {
        if (closedRaised) return;
        closedRaised = true;
        closed?.Invoke();
    }

    /// <summary>
    /// 显示模态窗口
    /// </summary>
    public void ShowActivation()
    {
        // ShowDialog blocks until the form closes, so the getters are meaningful once this
        // returns.
        if (owner != null)
        {
            ShowDialog(owner);
        }
        else
        {
            ShowDialog();
        }
    }

    private void FirstLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        // Hands the stored string to the shell, which opens whatever target it names.
        System.Diagnostics.Process.Start(RuntimeProbe.zc(720530933));
    }

    private void SecondLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        System.Diagnostics.Process.Start(RuntimeProbe.zc(720530745));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a fixed 732 by 340 dialog centered on its parent, with maximize and minimize
    /// disabled. The cancel button also carries DialogResult.Cancel, so its Click handler runs
    /// Finish before the modal loop closes the form.
    /// </summary>
    private void InitializeComponent()
    {
        machineCodeTextBox = new TextBox();
        keyTextBox = new TextBox();
        statusLabel = new Label();
        infoLabel = new Label();
        machineCodeLabel = new Label();
        keyLabel = new Label();
        copyButton = new Button();
        verifyButton = new Button();
        cancelButton = new Button();
        remarkLabel = new Label();
        firstLinkLabel = new LinkLabel();
        contactLabel = new Label();
        secondLinkLabel = new LinkLabel();
        SuspendLayout();
        machineCodeTextBox.BackColor = Color.White;
        machineCodeTextBox.Font = new Font(RuntimeProbe.zc(720530785), 10f);
        machineCodeTextBox.Location = new Point(20, 36);
        machineCodeTextBox.Name = RuntimeProbe.zc(720530806);
        machineCodeTextBox.ReadOnly = true;
        machineCodeTextBox.Size = new Size(363, 25);
        machineCodeTextBox.TabIndex = 0;
        keyTextBox.Font = new Font(RuntimeProbe.zc(720530785), 10f);
        keyTextBox.Location = new Point(20, 95);
        keyTextBox.Multiline = true;
        keyTextBox.Name = RuntimeProbe.zc(720530755);
        keyTextBox.ScrollBars = ScrollBars.Vertical;
        keyTextBox.Size = new Size(539, 148);
        keyTextBox.TabIndex = 1;
        statusLabel.Font = new Font(RuntimeProbe.zc(720530604), 9f);
        statusLabel.Location = new Point(132, 73);
        statusLabel.Name = RuntimeProbe.zc(720530621);
        statusLabel.Size = new Size(221, 20);
        statusLabel.TabIndex = 2;
        statusLabel.Text = RuntimeProbe.zc(720532205);
        infoLabel.Font = new Font(RuntimeProbe.zc(720530604), 9f);
        infoLabel.Location = new Point(20, 306);
        infoLabel.Name = RuntimeProbe.zc(720530572);
        infoLabel.Size = new Size(363, 26);
        infoLabel.TabIndex = 3;
        infoLabel.Text = RuntimeProbe.zc(720530587);
        machineCodeLabel.Font = new Font(RuntimeProbe.zc(720530604), 10f);
        machineCodeLabel.Location = new Point(20, 6);
        machineCodeLabel.Name = RuntimeProbe.zc(720530680);
        machineCodeLabel.Size = new Size(100, 20);
        machineCodeLabel.TabIndex = 4;
        machineCodeLabel.Text = RuntimeProbe.zc(720534835);
        keyLabel.Font = new Font(RuntimeProbe.zc(720530604), 10f);
        keyLabel.Location = new Point(20, 71);
        keyLabel.Name = RuntimeProbe.zc(720530629);
        keyLabel.Size = new Size(100, 20);
        keyLabel.TabIndex = 5;
        keyLabel.Text = RuntimeProbe.zc(720530642);
        copyButton.BackColor = Color.FromArgb(0, 123, 255);
        copyButton.FlatStyle = FlatStyle.Flat;
        copyButton.ForeColor = Color.White;
        copyButton.Location = new Point(389, 33);
        copyButton.Name = RuntimeProbe.zc(720530465);
        copyButton.Size = new Size(170, 30);
        copyButton.TabIndex = 6;
        copyButton.Text = RuntimeProbe.zc(720530446);
        copyButton.UseVisualStyleBackColor = false;
        copyButton.Click += CopyButton_Click;
        verifyButton.BackColor = Color.FromArgb(40, 167, 69);
        verifyButton.FlatStyle = FlatStyle.Flat;
        verifyButton.ForeColor = Color.White;
        verifyButton.Location = new Point(20, 256);
        verifyButton.Name = RuntimeProbe.zc(720530457);
        verifyButton.Size = new Size(120, 35);
        verifyButton.TabIndex = 7;
        verifyButton.Text = RuntimeProbe.zc(720530534);
        verifyButton.UseVisualStyleBackColor = false;
        verifyButton.Click += VerifyButton_Click;
        cancelButton.BackColor = Color.FromArgb(108, 117, 125);
        cancelButton.DialogResult = DialogResult.Cancel;
        cancelButton.FlatStyle = FlatStyle.Flat;
        cancelButton.ForeColor = Color.White;
        cancelButton.Location = new Point(576, 258);
        cancelButton.Name = RuntimeProbe.zc(720530545);
        cancelButton.Size = new Size(144, 35);
        cancelButton.TabIndex = 8;
        cancelButton.Text = RuntimeProbe.zc(720530496);
        cancelButton.UseVisualStyleBackColor = false;
        cancelButton.Click += CancelButton_Click;
        remarkLabel.Font = new Font(RuntimeProbe.zc(720530604), 12f);
        remarkLabel.ForeColor = Color.Blue;
        remarkLabel.Location = new Point(146, 256);
        remarkLabel.Name = RuntimeProbe.zc(720530517);
        remarkLabel.Size = new Size(413, 35);
        remarkLabel.TabIndex = 9;
        remarkLabel.Text = RuntimeProbe.zc(720531360);
        remarkLabel.TextAlign = ContentAlignment.MiddleCenter;
        firstLinkLabel.AutoSize = true;
        firstLinkLabel.Font = new Font(RuntimeProbe.zc(720530604), 10.47273f, FontStyle.Regular, GraphicsUnit.Point, 134);
        firstLinkLabel.Location = new Point(586, 305);
        firstLinkLabel.Name = RuntimeProbe.zc(720531377);
        firstLinkLabel.Size = new Size(122, 23);
        firstLinkLabel.TabIndex = 10;
        firstLinkLabel.TabStop = true;
        firstLinkLabel.Text = RuntimeProbe.zc(720531328);
        firstLinkLabel.LinkClicked += FirstLink_LinkClicked;
        contactLabel.Font = new Font(RuntimeProbe.zc(720530604), 12f);
        contactLabel.ForeColor = Color.Blue;
        contactLabel.Location = new Point(571, 33);
        contactLabel.Name = RuntimeProbe.zc(720531433);
        contactLabel.Size = new Size(137, 35);
        contactLabel.TabIndex = 12;
        contactLabel.Text = RuntimeProbe.zc(720531452);
        contactLabel.TextAlign = ContentAlignment.MiddleCenter;
        secondLinkLabel.AutoSize = true;
        secondLinkLabel.Font = new Font(RuntimeProbe.zc(720530604), 10.47273f, FontStyle.Regular, GraphicsUnit.Point, 134);
        secondLinkLabel.Location = new Point(403, 305);
        secondLinkLabel.Name = RuntimeProbe.zc(720531443);
        secondLinkLabel.Size = new Size(156, 23);
        secondLinkLabel.TabIndex = 13;
        secondLinkLabel.TabStop = true;
        secondLinkLabel.Text = RuntimeProbe.zc(720531394);
        secondLinkLabel.LinkClicked += SecondLink_LinkClicked;
        AutoScaleDimensions = new SizeF(7f, 14f);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.White;
        ClientSize = new Size(732, 340);
        Controls.Add(secondLinkLabel);
        Controls.Add(contactLabel);
        Controls.Add(firstLinkLabel);
        Controls.Add(remarkLabel);
        Controls.Add(cancelButton);
        Controls.Add(verifyButton);
        Controls.Add(copyButton);
        Controls.Add(keyLabel);
        Controls.Add(machineCodeLabel);
        Controls.Add(infoLabel);
        Controls.Add(statusLabel);
        Controls.Add(keyTextBox);
        Controls.Add(machineCodeTextBox);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = RuntimeProbe.zc(720531239);
        StartPosition = FormStartPosition.CenterParent;
        Text = RuntimeProbe.zc(720531252);
        Load += ActivationForm_Load;
        ResumeLayout(false);
        PerformLayout();
    }

}
