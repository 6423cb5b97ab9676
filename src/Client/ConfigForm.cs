/*
 * A Windows Forms dialog that loads the store list from an HTTPS central server, obtains a store
 * credential through an enrollment request that is approved elsewhere, and writes the result into
 * the client config. Shown runs Connect; a store selection runs SelectStore, which reuses a cached
 * credential, resumes a saved enrollment or calls Begin to submit a new one. A 2.5-second timer
 * then drives Poll until the request is approved or rejected, and Save verifies any credential
 * before persisting. The shared generation counter is captured before each await and compared
 * afterwards, so responses that arrive after a server change, store change or close are discarded.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrataTra
{
  public sealed class ConfigForm : Form
  {
    readonly ClientConfig config;
    readonly TextBox server, authorization;
    readonly ComboBox stores;
    readonly Label status;
    readonly Button save, authorize, connect;
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

    /// <summary>
    /// loading stops SelectedIndexChanged from running SelectStore while Connect rebinds the list;
    /// polling prevents overlapping timer ticks; saving blocks polls and closing while Save runs.
    /// </summary>
    bool loading, polling, saving;
    int generation;
    /// <summary>
    /// credential holds an approved store token, while requestId and pollSecret identify a pending
    /// enrollment; Save needs at least one of them.
    /// </summary>
    string credential = "", requestId = "", pollSecret = "";
    /// <summary>
    /// The server and store a request was made for are recorded so Poll keeps using them even if
    /// the form's fields change afterwards.
    /// </summary>
    string requestServer = "";
    long requestStore;
    long expiresAt;
    readonly System.Collections.Generic.Dictionary<string, string> credentials =
      new System.Collections.Generic.Dictionary<string, string>();

    public ConfigForm(ClientConfig c)
    {
      config = c; Text = "蘑菇壁纸客户端配置"; ClientSize = new Size(650, 355);
      StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei UI", 9F);
      FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;

      server = new TextBox { Text = c.ServerUrl ?? "https://server.example" }; Add("中心服务器地址", server, 25);
      connect = new Button { Text = "连接并读取门店", Left = 190, Top = 62, Width = 170, Height = 32 }; connect.Click += async (s, e) => await Connect(); Controls.Add(connect);
      Controls.Add(new Label { Text = "选择门店", Left = 28, Top = 111, Width = 150 });
      stores = new ComboBox { Left = 190, Top = 106, Width = 425, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList }; Controls.Add(stores);
      authorization = new TextBox { ReadOnly = true, Text = "请先连接并选择门店" }; Add("门店授权（自动获取）", authorization, 151); authorization.Width = 272;
      authorize = new Button { Text = "重新获取授权", Left = 470, Top = 149, Width = 145, Height = 31 }; authorize.Click += async (s, e) => await Begin(); Controls.Add(authorize);
      Controls.Add(new Label { Text = "选择门店后提交申请，在后台“待授权设备”确认；本机无需登录，可直接保存。", Left = 190, Top = 187, Width = 430, Height = 35 });
      status = new Label { Left = 28, Top = 230, Width = 590, Height = 55 }; Controls.Add(status);
      save = new Button { Text = "保存配置", Left = 435, Top = 302, Width = 180, Height = 35, Enabled = false }; save.Click += async (s, e) => await Save(); Controls.Add(save);

      // Seeds the cache with the saved token, so selecting the saved store takes the reuse path in
      // SelectStore.
      if (c.StoreId > 0 && !String.IsNullOrEmpty(c.StoreToken)) credentials[Key(Url(), c.StoreId)] = c.StoreToken;
      stores.SelectedIndexChanged += async (s, e) => { if (!loading) await SelectStore(); };
      // Editing the server text bumps generation so in-flight results are dropped, and clears the
      // store list and any pending request.
      server.TextChanged += (s, e) => { if (!loading) { generation++; timer.Stop(); credential = ""; requestId = ""; stores.DataSource = null; authorization.Text = "服务器已改变，请重新连接"; save.Enabled = false; } };
      timer.Interval = 2500; timer.Tick += async (s, e) => await Poll();
      // Bumping generation on close makes pending awaits ignore their results; closing is refused
      // while a save is in progress.
      FormClosed += (s, e) => { generation++; timer.Stop(); timer.Dispose(); };
      FormClosing += (s, e) => { if (saving) { e.Cancel = true; status.Text = "正在验证保存，请稍候。"; } };
      Shown += async (s, e) => await Connect();
    }

    void Add(string text, Control box, int y)
    {
      Controls.Add(new Label { Text = text, Left = 28, Top = y + 5, Width = 157 });
      box.SetBounds(190, y, 425, 28); Controls.Add(box);
    }
    string Key(string url, long id) { return url + "|" + id; }
    string Url() { Uri u; if (!Uri.TryCreate(server.Text.Trim(), UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps) throw new Exception("中心服务器必须使用 HTTPS"); return u.GetLeftPart(UriPartial.Authority); }
    void Note(string text, bool error = false) { status.Text = text; status.ForeColor = error ? Color.Firebrick : Color.FromArgb(25, 96, 78); }

    async Task Connect()
    {
      // g is captured after incrementing; any later action increments again, so the checks after
      // the await return early.
      int g = ++generation; timer.Stop(); credential = ""; requestId = ""; save.Enabled = false; loading = true; connect.Enabled = false; server.Enabled = false; stores.Enabled = false; stores.DataSource = null; authorization.Text = "正在读取门店…";
      try
      {
        string url = Url(); Note("正在读取门店…");
        // Task.Run keeps the blocking HTTP call off the UI thread; no credential is passed here,
        // unlike in Save.
        StoresResponse r = await Task.Run(() => new ApiClient(url, "").Get<StoresResponse>("/api/client/stores"));
        if (IsDisposed || g != generation) return;
        if (!r.ok || r.stores == null) throw new Exception(r.error ?? "获取门店失败");
        // SelectedIndex -1 leaves nothing chosen; loading is still true, so this rebinding does
        // not trigger SelectStore.
        stores.DisplayMember = "name"; stores.ValueMember = "id"; stores.DataSource = r.stores; stores.SelectedIndex = -1;
        // Preselects the saved store only when the saved server resolves to the same authority as
        // the one just queried.
        if (config.StoreId > 0 && url == new Uri(config.ServerUrl).GetLeftPart(UriPartial.Authority)) stores.SelectedValue = config.StoreId;
        Note("请选择门店，系统将自动获取授权");
      }
      catch (Exception e) { if (!IsDisposed && g == generation) Note(e.Message, true); }
      finally { loading = false; if (!IsDisposed) { connect.Enabled = true; server.Enabled = true; stores.Enabled = true; } }
      // Runs once after loading is cleared, because the selection made above was suppressed from
      // the event handler.
      if (!IsDisposed && g == generation && stores.SelectedItem is StoreOption) await SelectStore();
    }

    async Task SelectStore()
    {
      // Invalidates any running Begin or Poll before choosing one of three paths: cached token,
      // saved enrollment, or a new request.
      generation++; timer.Stop(); requestId = ""; credential = ""; save.Enabled = false;
      StoreOption s = stores.SelectedItem as StoreOption;
      if (s == null) { authorization.Text = "请选择门店"; return; }
      string savedCredential;
      if (credentials.TryGetValue(Key(Url(), s.id), out savedCredential))
      {
        credential = savedCredential;
        authorization.Text = "已获取本门店授权";
        save.Enabled = true;
        Note("已自动复用本门店授权，可直接保存配置。");
        return;
      }
      // Resumes the enrollment stored in config for this store and server, restoring its id and
      // secret and polling again rather than submitting a new request.
      if (config.StoreId == s.id && config.ServerUrl.TrimEnd('/') == Url() &&
          !String.IsNullOrEmpty(config.EnrollmentId))
      {
        requestId = config.EnrollmentId; pollSecret = config.EnrollmentSecret;
        requestServer = Url(); requestStore = s.id;
        authorization.Text = "配置已保存，等待后台确认";
        save.Enabled = true;
        Note("可直接使用；后台允许前不会下发壁纸。");
        timer.Start();
        return;
      }
      await Begin();
    }

    async Task Begin()
    {
      StoreOption s = stores.SelectedItem as StoreOption;
      if (s == null) { Note("请先选择门店", true); return; }
      // Begin can also run from the button, so it takes its own generation snapshot and clears the
      // previous request first.
      int g = ++generation; timer.Stop(); requestId = ""; credential = ""; save.Enabled = false;
      authorization.Text = "正在申请授权…"; authorize.Enabled = false;
      try
      {
        string url = Url();
        EnrollmentResponse r = await Task.Run(() => new ApiClient(url, "").Post<EnrollmentResponse>(
          "/api/client-enrollment", new { storeId = s.id, machineName = Environment.MachineName }));
        if (IsDisposed || g != generation) return;
        // Both requestId and pollSecret are required, since Poll cannot continue without them.
        if (!r.ok || String.IsNullOrEmpty(r.requestId) || String.IsNullOrEmpty(r.pollSecret))
          throw new Exception(r.error ?? "授权请求失败");
        requestServer = url; requestStore = s.id; requestId = r.requestId;
        pollSecret = r.pollSecret; expiresAt = r.expiresAt;
        save.Enabled = true;
        timer.Start();
        authorization.Text = "等待后台确认，确认后自动获取";
        // Only the last eight characters of the request id are shown as a short reference.
        Note("申请已提交：" + requestId.Substring(requestId.Length - 8) + "。可直接保存配置，后台允许前不下发壁纸（7 天内确认）。");
      }
      catch (Exception e) { if (!IsDisposed && g == generation) Note(e.Message, true); }
      finally { if (!IsDisposed) authorize.Enabled = true; }
    }

    async Task Poll()
    {
      // Does nothing while saving, while a previous tick is still awaiting, or when no request is
      // pending.
      if (saving || polling || String.IsNullOrEmpty(requestId)) return;
      polling = true; int g = generation;
      // Copies the fields into locals before the await, so the request uses the values that were
      // current at the tick.
      string id = requestId, url = requestServer, secret = pollSecret;
      long storeId = requestStore;
      try
      {
        var r = await Task.Run(() => new ApiClient(url, "").Post<EnrollmentResponse>(
          "/api/client-enrollment/" + Uri.EscapeDataString(id) + "/poll", new { pollSecret = secret }));
        if (IsDisposed || g != generation) return;
        if (r.rejected) { timer.Stop(); authorization.Text = "后台已拒绝本次申请"; Note("请核对门店，必要时点击重新获取授权。", true); return; }
        if (r.approved)
        {
          // An approval for a different store than requested is treated as an error rather than
          // cached.
          if (r.storeId != storeId || String.IsNullOrEmpty(r.credential))
            throw new Exception("返回的门店授权不匹配");
          // Stops polling and caches the token under the original server and store key.
          timer.Stop(); credential = r.credential; credentials[Key(url, storeId)] = credential; authorization.Text = "已自动获取本门店授权";
          Note("授权成功，无需复制识别码。请验证并保存配置。");
          save.Enabled = true;
        }
      }
      catch (Exception e) { if (!IsDisposed && g == generation) Note("授权检查未完成：" + e.Message, true); }
      finally { polling = false; }
    }

    async Task Save()
    {
      StoreOption s = stores.SelectedItem as StoreOption;
      // Saving is allowed with either an approved credential or only a pending request.
      if (s == null || (String.IsNullOrEmpty(credential) && String.IsNullOrEmpty(requestId))) { Note("请先选择门店并提交申请", true); return; }
      if (saving) return;
      saving = true; save.Enabled = false; stores.Enabled = false; authorize.Enabled = false; server.Enabled = false; connect.Enabled = false;
      try
      {
        string url = Url(), value = credential;
        // Verification only happens when a credential exists; a pending-only save skips the server
        // call.
        if (!String.IsNullOrEmpty(value))
        {
          GenericResponse r = await Task.Run(() => new ApiClient(url, value).Post<GenericResponse>(
            "/api/client/verify-store", new { storeId = s.id }));
          if (!r.ok) throw new Exception(r.error);
        }
        // Enrollment id and secret are persisted only when there is no credential, so a later
        // session can resume polling; with a credential they are cleared.
        config.EnrollmentId = String.IsNullOrEmpty(value) ? requestId : null;
        config.EnrollmentSecret = String.IsNullOrEmpty(value) ? pollSecret : null;
        config.ServerUrl = url; config.StoreId = s.id; config.StoreName = s.name; config.StoreToken = value;
        AppStorage.SaveConfig(config);
        Note("已保存门店通用 config.dat，可复制到同一门店客户机。");
        MessageBox.Show("保存成功，不用等待后台确认；未批准时不会下发壁纸。将 WallpaperClient.exe 和 config.dat 放在同一目录，开机直接运行程序即可。", "客户端配置");
      }
      catch (Exception e) { Note(e.Message + "；如授权失效，可重新获取授权。", true); }
      finally { saving = false; save.Enabled = !String.IsNullOrEmpty(credential) || !String.IsNullOrEmpty(requestId); stores.Enabled = true; authorize.Enabled = true; server.Enabled = true; connect.Enabled = true; }
    }
  }
}
