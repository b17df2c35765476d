/*
 * Runs the settings window of a tray application that hosts a daemon. The constructor clears the
 * thumbnail directory, lists the host's IPv4 addresses, loads the port and password from the
 * AppSettings singleton, subscribes to the daemon's start-up event and then starts the daemon on a
 * separate thread. A close by the user or a minimize only hides the window, and the tray icon's
 * double-click and Show item bring it back with the saved values reloaded. Saving checks the port,
 * stores both values, saves and restarts the application, and reset goes through the same path.
 * The update link checks a remote version through UpdateExecutor and restarts after a confirmed
 * download, and each user message is picked by culture name, Japanese for "ja" and "ja-JP" and
 * English otherwise.
 */
using WiFiTunesSync.Util;
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace WiFiTunesSync
{
    public class Form1 : Form
    {

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.NotifyIcon notifyIcon;

        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;

        private System.Windows.Forms.ToolStripMenuItem showToolStripMenuItem;

        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;

        private System.Windows.Forms.Button b_save;

        private System.Windows.Forms.Button b_reset;

        private System.Windows.Forms.Label port;

        private System.Windows.Forms.Label label1;

        private System.Windows.Forms.TextBox port_text;

        private System.Windows.Forms.TextBox password;

        private System.Windows.Forms.Label label3;

        private System.Windows.Forms.ComboBox addresses_combo;

        private System.Windows.Forms.ToolTip toolTip;

        private Label lbl_version;

        private LinkLabel lnk_update;

        /// <summary>
        /// Shared with the worker thread started in the constructor, which calls Start and then
        /// reads ErrorId and Exception from it.
        /// </summary>
        private Daemon daemon;

        /// <summary>
        /// The handler for DaemonStartUpCompleted is attached before the thread that calls
        /// daemon.Start is created, so a completion raised during Start reaches this form.
        /// </summary>
        public Form1(Daemon daemon)
        {
            this.daemon = daemon;

            // Must run before anything below, because every control field is still null until
            // InitializeComponent creates it.
            this.InitializeComponent();

            //Resize disabled
            this.MaximizeBox = false;

            //Close disabled
            this.FormClosing += new FormClosingEventHandler(this.HideAction);

            // ResizePerformed hides the window when it is minimized, so a minimized form leaves
            // only the tray icon.
            this.Resize += this.ResizePerformed;

            // Runs at every launch, so thumbnail files left by an earlier run are removed before
            // the daemon starts.
            this.DeleteThumbnailDir();

            //choose ip

            AppSettings appSettings = AppSettings.GetInstance();
            String hostName = System.Net.Dns.GetHostName();
            // A host can resolve to several addresses of both families, and each IPv4 one becomes
            // a separate combo entry.
            System.Net.IPAddress[] ips = System.Net.Dns.GetHostAddresses(hostName);

            foreach (System.Net.IPAddress ip in ips)
            {
                // Only IPv4 addresses are listed, and any IPv6 addresses are skipped.
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    this.addresses_combo.Items.Add(ip.ToString());
                }
            }

            // The text boxes show the stored strings as they are, and SaveSettings checks the port
            // only when it is saved.
            port_text.Text = appSettings.Port;
            password.Text = appSettings.Password;

            this.lbl_version.Text = Localize.R.version_Label_Text + Util.SystemInfoUtils.getApplicationVersionName();

            this.daemon.DaemonStartUpCompleted += this.DaemonStartUpCompletedCallBack;

            // A Thread is a foreground thread unless IsBackground is set, so the process keeps
            // running until daemon.Start and any error dialog from ChooseErrorMessageAndShow
            // return.
            ThreadStart ts = new ThreadStart(this.ChooseErrorMessageAndShow);
            Thread t = new Thread(ts);
            t.Start();
        }

        /// <summary>
        /// The components container owns the notify icon, the context menu and the tooltip created
        /// with it in InitializeComponent, so disposing it also disposes them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Most text, sizes and positions come from the form's resources through ApplyResources, so
        /// a localized resource set changes the labels. The Show item and a double-click on the
        /// tray icon are both wired to HideAction overloads that make the form visible.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.showToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.b_save = new System.Windows.Forms.Button();
            this.b_reset = new System.Windows.Forms.Button();
            this.port = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.port_text = new System.Windows.Forms.TextBox();
            this.password = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.addresses_combo = new System.Windows.Forms.ComboBox();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.lbl_version = new System.Windows.Forms.Label();
            this.lnk_update = new System.Windows.Forms.LinkLabel();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            resources.ApplyResources(this.notifyIcon, "notifyIcon");
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.HideAction);
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip";
            resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
            // 
            // showToolStripMenuItem
            // 
            this.showToolStripMenuItem.Name = "showToolStripMenuItem";
            resources.ApplyResources(this.showToolStripMenuItem, "showToolStripMenuItem");
            this.showToolStripMenuItem.Click += new System.EventHandler(this.HideAction);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            resources.ApplyResources(this.exitToolStripMenuItem, "exitToolStripMenuItem");
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.Exit);
            // 
            // b_save
            // 
            resources.ApplyResources(this.b_save, "b_save");
            this.b_save.Name = "b_save";
            this.b_save.UseVisualStyleBackColor = true;
            this.b_save.Click += new System.EventHandler(this.SaveSettings);
            // 
            // b_reset
            // 
            resources.ApplyResources(this.b_reset, "b_reset");
            this.b_reset.Name = "b_reset";
            this.b_reset.UseVisualStyleBackColor = true;
            this.b_reset.Click += new System.EventHandler(this.ResetArtSyncSettings);
            // 
            // port
            // 
            resources.ApplyResources(this.port, "port");
            this.port.Name = "port";
            this.toolTip.SetToolTip(this.port, resources.GetString("port.ToolTip"));
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            this.label1.UseCompatibleTextRendering = true;
            // 
            // port_text
            // 
            resources.ApplyResources(this.port_text, "port_text");
            this.port_text.Name = "port_text";
            // 
            // password
            // 
            resources.ApplyResources(this.password, "password");
            this.password.Name = "password";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            this.toolTip.SetToolTip(this.label3, resources.GetString("label3.ToolTip"));
            // 
            // addresses_combo
            // 
            this.addresses_combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.addresses_combo, "addresses_combo");
            this.addresses_combo.FormattingEnabled = true;
            this.addresses_combo.Name = "addresses_combo";
            // 
            // lbl_version
            // 
            resources.ApplyResources(this.lbl_version, "lbl_version");
            this.lbl_version.Name = "lbl_version";
            // 
            // lnk_update
            // 
            resources.ApplyResources(this.lnk_update, "lnk_update");
            this.lnk_update.Name = "lnk_update";
            this.lnk_update.TabStop = true;
            this.lnk_update.LinkClicked += new LinkLabelLinkClickedEventHandler(this.Updata);
            // 
            // Form1
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lbl_version);
            this.Controls.Add(this.lnk_update);
            this.Controls.Add(this.addresses_combo);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.password);
            this.Controls.Add(this.port_text);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.port);
            this.Controls.Add(this.b_save);
            this.Controls.Add(this.b_reset);
            this.Name = "Form1";
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Only the files at the top level of the directory are deleted, and any subdirectories
        /// with their contents are kept.
        /// </summary>
        private void DeleteThumbnailDir()
        {
            String thumbnailDirPath = ArtworkUtils.GetThumbnailsDirectoryPath();

            if (!System.IO.Directory.Exists(thumbnailDirPath))
            {
                System.IO.Directory.CreateDirectory(thumbnailDirPath);
            }
            else
            {
                System.String[] files = System.IO.Directory.GetFiles(thumbnailDirPath);
                foreach (System.String file in files)
                {
                    System.IO.File.Delete(file);
                }
            }
        }
        
        private void HideAction(Object sender, FormClosingEventArgs e)
        {
            // Only the user's close hides; Application.Exit and Restart still close the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps the form and its tray icon alive, so a later Show or
                // double-click can display the same instance again.
                e.Cancel = true;
                this.Visible = false;
            }
        }

        /// <summary>
        /// Adapts the Click signature of the Show menu item to HideAction(Object), which makes the
        /// form visible.
        /// </summary>
        private void HideAction(Object sender, EventArgs e)
        {
            this.HideAction(sender);
        }

        /// <summary>
        /// The tray icon is hidden before the message loop stops, so it is taken out of the
        /// notification area at once.
        /// </summary>
        private void Exit(Object sender, EventArgs e)
        {
            this.notifyIcon.Visible = false;
            Application.Exit();
        }

        /// <summary>
        /// Adapts the MouseDoubleClick signature of the tray icon to HideAction(Object).
        /// </summary>
        private void HideAction(Object sender, MouseEventArgs e)
        {
            this.HideAction(sender);
        }

        /// <summary>
        /// Reloads the port and password from AppSettings each time the form is shown, so text left
        /// unsaved in the boxes is dropped. Because ResizePerformed hid the window while it was
        /// minimized, the window state is set back to Normal before Activate brings it to the
        /// front.
        /// </summary>
        private void HideAction(Object sender)
        {
            AppSettings appSeettings = AppSettings.GetInstance();
            port_text.Text = appSeettings.Port;
            password.Text = appSeettings.Password;
            this.Visible = true;

            if (this.WindowState == FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Normal;
            }

            this.Activate();
        }

        private void ResizePerformed(Object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Visible = false;
            }
        }

        /// <summary>
        /// Runs on the UI thread, so each network call and each dialog blocks the window until it
        /// returns. A failed check or a failed download is logged, reported and ends the method,
        /// and a restart happens only after a download succeeds.
        /// </summary>
        private void Updata(Object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Kept only to log how long the version check took.
            DateTime start = DateTime.Now;

            // The shared application data directory is created here if it is absent, before the
            // update code runs.
            if (!System.IO.Directory.Exists(WiFiTunesSyncCommon.GlobalConsts.COMMON_APP_DATA_DIR))
            {
                System.IO.Directory.CreateDirectory(WiFiTunesSyncCommon.GlobalConsts.COMMON_APP_DATA_DIR);
            }

            UpdateExecutor updateExecutor = new UpdateExecutor();

            UpdateInfo updateInfo;

            try
            {
                updateInfo = updateExecutor.CheckUpdate();
            }
            catch(Exception exception)
            {
                WiFiTunesSyncCommon.Log.Write(Localize.R.update_ErrorMessage, exception);
                // Only the exact culture names "ja" and "ja-JP" get the Japanese text, and any
                // other name gets the _ENG variant.
                switch (Thread.CurrentThread.CurrentCulture.Name)
                {
                    case "ja":
                    case "ja-JP":
                        MessageBox.Show(Localize.R.update_ErrorMessage, Localize.R.update_ErrorMessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;

                    default:
                        MessageBox.Show(Localize.R.update_ErrorMessage_ENG, Localize.R.update_ErrorMessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                }
                return;
            }

            int nowVersionCode = WiFiTunesSyncCommon.Updater.GetNowVersionCode();

            // An update is offered only for a strictly newer code: with a local code of 12, a
            // remote 13 gives true, while a remote 12 or 11 gives false.
            bool isUpdate = nowVersionCode < updateInfo.VersionCode;

            WiFiTunesSyncCommon.Log.Write(Localize.R.update_IsUpdate + isUpdate);
            WiFiTunesSyncCommon.Log.Debug(Localize.R.update_TimeCheck + (DateTime.Now - start));

            if (isUpdate)
            {
                switch (Thread.CurrentThread.CurrentCulture.Name)
                {
                    case "ja":
                    case "ja-JP":
                        // Choosing No leaves this case with nothing done, and choosing Yes
                        // downloads and then restarts.
                        DialogResult result = System.Windows.Forms.MessageBox.Show(Localize.R.update_IsUpdate_Message, Localize.R.update_ErrorMessageTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if(result == DialogResult.Yes)
                        {
                            try
                            {
                                updateExecutor.DownloadFiles(updateInfo);
                            }
                            catch(Exception exception)
                            {
                                WiFiTunesSyncCommon.Log.Write(Localize.R.update_Failed, exception);
                                switch (Thread.CurrentThread.CurrentCulture.Name)
                                {
                                    case "ja":
                                    case "ja-JP":
                                        MessageBox.Show(Localize.R.update_Failed, Localize.R.update_ErrorMessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        break;

                                    default:
                                        MessageBox.Show(Localize.R.update_Failed_ENG, Localize.R.update_ErrorMessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        break;
                                }
                                return;
                            }

                            //ソフトの再起動
                            Application.Restart();
                        }
                        break;

                    default:

                        // This result is the variable declared in the ja case, because all
                        // sections of one switch share a single scope, and it is assigned here
                        // before it is read.
                        result = System.Windows.Forms.MessageBox.Show(Localize.R.update_IsUpdate_Message_ENG, Localize.R.update_ErrorMessageTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (result == DialogResult.Yes)
                        {
                            try
                            {
                                updateExecutor.DownloadFiles(updateInfo);
                            }
                            catch (Exception exception)
                            {
                                WiFiTunesSyncCommon.Log.Write(Localize.R.update_Failed, exception);
                                switch (Thread.CurrentThread.CurrentCulture.Name)
                                {
                                    case "ja":
                                    case "ja-JP":
                                        MessageBox.Show(Localize.R.update_Failed, Localize.R.update_ErrorMessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        break;

                                    default:
                                        MessageBox.Show(Localize.R.update_Failed_ENG, Localize.R.update_ErrorMessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        break;
                                }
                                return;
                            }

                            //ソフトの再起動
                            Application.Restart();
                        }
                        break;
                }


            }
            else
            {
                //SOFTWARE DEFAULT is latest
                switch (Thread.CurrentThread.CurrentCulture.Name)
                {
                    case "ja":
                    case "ja-JP":
                        MessageBox.Show(Localize.R.update_IsNotUpdate, Localize.R.update_ErrorMessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;

                    default:
                        MessageBox.Show(Localize.R.update_IsNotUpdate_ENG, Localize.R.update_ErrorMessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                }

            }
        }

        /// <summary>
        /// The port must parse as an Int32 between 10000 and 65535 inclusive: "8080" and "70000"
        /// fail the range check, while "abc" and "99999999999" throw FormatException and
        /// OverflowException. All of these end in the same warning with nothing saved, and the
        /// password is not checked, so it may be empty.
        /// </summary>
        private void SaveSettings(Object sender, EventArgs e)
        {
            try
            {
                String text = port_text.Text;
                Int32 port = Int32.Parse(text);

                if (port < 10000 || port > 65535)
                {
                    // The throw sends a parsed but out-of-range port into the same catch block as
                    // a parse failure.
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                switch (Thread.CurrentThread.CurrentCulture.Name)
                {
                    case "ja":
                    case "ja-JP":
                        MessageBox.Show(Localize.R.error_port_range_ja_JP, Localize.R.error_port_range_ja_JP_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        break;

                    default:
                        MessageBox.Show(Localize.R.error_port_range_en, Localize.R.error_port_range_en_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        break;
                }
                return;
            }

            AppSettings appSettings = AppSettings.GetInstance();
            appSettings.Port = port_text.Text;
            appSettings.Password = password.Text;

            // Saves and restarts, so returning from here ends this instance.
            this.Notify();
        }


        /// <summary>
        /// After a Yes, the boxes are filled with Consts.DEFAULT_PORT and an empty password and
        /// then go through SaveSettings, so the default port also has to pass the 10000 to 65535
        /// check before it is saved, while a No changes nothing.
        /// </summary>
        private void ResetArtSyncSettings(Object sender, EventArgs e)
        {
            switch (Thread.CurrentThread.CurrentCulture.Name)
            {
                case "ja":
                case "ja-JP":
                    DialogResult result = MessageBox.Show(Localize.R.initialize_configPort_ja_JP_Message, Localize.R.initialize_configPort_ja_JP_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        port_text.Text = Consts.DEFAULT_PORT.ToString();
                        password.Text = string.Empty;

                        this.SaveSettings(sender, e);
                    }
                    break;
                default:
                    result = MessageBox.Show(Localize.R.initialize_configPort_en_Message, Localize.R.initialize_configPort_en_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        port_text.Text = Consts.DEFAULT_PORT.ToString();
                        password.Text = string.Empty;

                        this.SaveSettings(sender, e);
                    }
                    break;
            }

        }

        /// <summary>
        /// Only called after AppSettings has been updated, and it writes the settings out before
        /// the restart notice and Application.Restart.
        /// </summary>
        private void Notify()
        {
            //保存
            AppSettings.Save();

            switch (Thread.CurrentThread.CurrentCulture.Name)
            {
                case "ja":
                case "ja-JP":
                    MessageBox.Show(Localize.R.NeedRestart_ja_JP_Message, Localize.R.NeedRestart_ja_JP_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;

                default:
                    MessageBox.Show(Localize.R.NeedRestart_en_Message, Localize.R.NeedRestart_en_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;

            }

            // Application.Restart closes the form with a reason other than UserClosing, so
            // HideAction does not cancel it.
            Application.Restart();
        }


        /// <summary>
        /// Runs on the worker thread from the constructor, so Thread.CurrentThread here is that
        /// worker and its culture picks the language. A null ErrorId after Start returns means no
        /// error was reported, and an ErrorId other than the two known ones gets the general
        /// message.
        /// </summary>
        private void ChooseErrorMessageAndShow()
        {
            //daemon start
            daemon.Start();

            //read error
            if (daemon.ErrorId != null)
            {
                String message;

                switch (Thread.CurrentThread.CurrentCulture.Name)
                {
                    case "ja":
                    case "ja-JP":
                        switch (daemon.ErrorId)
                        {
                            case "SERVER_PORT_CONFLICT":
                                message = Localize.R.ERROR_PORT_CONFLICT;
                                break;
                            case "WEBSERVER_GENERAL_ERROR":
                                message = Localize.R.ERROR_GENERAL_WEB_SERVER ;
                                break;
                            default:
                                message = Localize.R.ERROR_GENERAL;
                                break;
                        }
                        break;

                    default:
                        switch (daemon.ErrorId)
                        {
                            case "SERVER_PORT_CONFLICT":
                                message = Localize.R.ERROR_PORT_CONFLICT_ENG;
                                break;
                            case "WEBSERVER_GENERAL_ERROR":
                                message = Localize.R.ERROR_GENERAL_WEB_SERVER_ENG;
                                break;
                            default:
                                message = Localize.R.ERROR_GENERAL_ENG;
                                break;
                        }
                        break;
                }

                //write log
                WiFiTunesSyncCommon.Log.Write(message, daemon.Exception);

                // The application name is used as the dialog title.
                MessageBox.Show(message, WiFiTunesSyncCommon.GlobalConsts.APPL_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        private void DaemonStartUpCompletedCallBack(Object s, Daemon.DaemonStartUpCompletedEventArgs e)
        {
            this.addresses_combo.Text = e.IpAddress;
            this.notifyIcon.BalloonTipTitle = Localize.R.WiFiTunersSync_Notify_Title;
            this.notifyIcon.BalloonTipText = Localize.R.WiFiTunersSync_Notify_Text_Starting + e.IpAddress + Localize.R.WiFiTunersSync_Notify_Text_On + e.Port;
            this.notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            // The 3000 is a timeout given in milliseconds.
            this.notifyIcon.ShowBalloonTip(3000);
        }
    }
}
