/*
 * Runs a TCP server that hands each accepted connection to the thread pool and answers line-based
 * requests by dispatching them to command objects looked up by name. Start builds the command
 * table, picks an IPv4 address to report, and binds the listener with a port fallback. It then
 * raises DaemonStartUpCompleted and polls for connections until Stop clears the loop flag.
 * RequestReceived collects key=value lines up to an end marker, checks the command and, where
 * required, the password, then runs the command; one connection can carry several requests. A
 * failed start leaves its reason in ErrorId and Exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using WiFiTunesSync.Command;
using System.IO;
using WiFiTunesSync.Attribute;
using WiFiTunesSyncCommon;

namespace WiFiTunesSync
{
    /// <summary>
    /// デーモンクラス。
    /// </summary>
    public class Daemon
    {
        /// <summary>
        /// 開始完了イベントを表す delegate。
        /// </summary>
        public delegate void DaemonStartUpCompletedEventHandler(object sender, DaemonStartUpCompletedEventArgs e);

        /// <summary>
        /// 開始完了イベント。
        /// </summary>
        public event DaemonStartUpCompletedEventHandler DaemonStartUpCompleted;

        /// <summary>
        /// リクエスト待ちの間隔(ミリ秒)です。
        /// </summary>
        private const int DEFAULT_RETRY_INTERVAL = 100;

        /// <summary>
        /// ループをストップするかのフラグです。
        /// </summary>
        private bool _loop = true;

        /// <summary>
        /// 実行可能なコマンドをリストで保持しておく辞書です。
        /// </summary>
        private Dictionary<string, ICommand> commandList = new Dictionary<string, ICommand>();

        /// <summary>
        /// エラーの IDを取得・設定します。
        /// </summary>
        public string ErrorId
        {
            get { return _errorId; }
            set { _errorId = value; }
        }
        /// <summary>
        /// Start sets this to "ip.address.not.found" or "SERVER_PORT_CONFLICT" in the two cases
        /// where it returns without ever listening.
        /// </summary>
        private string _errorId;

        /// <summary>
        /// 発生した例外を取得・設定します。
        /// </summary>
        public Exception Exception
        {
            get { return _exception; }
            set { _exception = value; }
        }
        /// <summary>
        /// Start fills this only when binding fails on every port tried. It holds the last
        /// SocketException.
        /// </summary>
        private Exception _exception;

        /// <summary>
        /// サーバーを起動します。
        /// </summary>
        public void Start()
        {
            // Start may run only once per instance: commandList keeps its entries, so a second
            // call would add the same keys again, and Dictionary.Add would throw.
            this.CreateCommandList();

            AppSettings settings = AppSettings.GetInstance();
            int port = int.Parse(settings.Port);

            // スレッドプールの最大スレッド数の設定
            ThreadPool.SetMaxThreads(10, 2);
            // Together with the line above, the pool allows up to 10 worker and 2 completion-port
            // threads and keeps at least 2 and 1. Connections queued while no worker is free wait
            // their turn.
            ThreadPool.SetMinThreads(2, 1);

            string hostName = Dns.GetHostName();
            IPAddress[] addresses = Dns.GetHostAddresses(hostName);
            string address = string.Empty;
            // The first IPv4 address wins. If the host has addresses but none is IPv4, address
            // stays empty and startup still continues; only a null or empty list aborts.
            if (addresses != null && addresses.Length != 0)
            {
                foreach (var addr in addresses)
                {
                    if (addr.AddressFamily == AddressFamily.InterNetwork)
                    {
                        address = addr.ToString();
                        break;
                    }
                }
            }
            else
            {
                _errorId = "ip.address.not.found";
                Log.Write("IPアドレスを取得できませんでした。起動終了。");
                return;
            }

            // count is the number of failed binds so far. Starting from port 10000, the ports
            // tried are 10000 to 10005; the sixth failure, at count 5, gives up.
            int count = 0;
            TcpListener listener;
            while (true)
            {
                listener = new TcpListener(IPAddress.Any, port);
                try
                {
                    listener.Start();
                    // A nonzero count means the configured port failed, so the port that did bind
                    // is written back to the settings for the next start.
                    if (count != 0)
                    {
                        // もし上記のポートが利用中で新しく開いたポートを保存
                        settings.Port = port.ToString();
                        AppSettings.Save();
                    }
                }
                catch (SocketException ex)
                {
                    if (count > 4)
                    {
                        _errorId = "SERVER_PORT_CONFLICT";
                        Exception = ex;
                        Log.Write("サーバーの起動に失敗。4回試行しましたが、ダメでした。起動終了。");
                        return;
                    }
                    else
                    {
                        if (port < 65535)
                        {
                            port++;
                        }
                        else
                        {
                            // Past 65535, the search wraps to the default port instead of going
                            // out of range.
                            port = Consts.DEFAULT_PORT;
                        }
                        count++;
                        continue;
                    }
                }
                break;
            }
            Log.Write("デーモンの起動処理が完了。クライアントからのリクエストを（スレッドプールで）処理を開始。");

            // The event is raised on the thread running Start, after binding succeeds, with the
            // reported address and the port actually bound. Start itself does not return until
            // Stop is called.
            if (this.DaemonStartUpCompleted != null)
            {
                this.DaemonStartUpCompleted(this, new DaemonStartUpCompletedEventArgs { IpAddress = address, Port = port });
            }

            // The listener is polled rather than blocked on, so the _loop flag is rechecked at
            // least every 100 ms while no client is waiting.
            while (_loop)
            {
                // リクエストの通知があったら他のスレッドに通知
                if (listener.Pending())
                {
                    int nProcessors, woThreads;
                    ThreadPool.GetAvailableThreads(out nProcessors, out woThreads);
                    Log.Write("いまのスレッドプールの空きスレッド数 : " + nProcessors);
                    // The connection is accepted here, on the listening thread, and the TcpClient
                    // is passed to RequestReceived as the work item's state.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(RequestReceived), listener.AcceptTcpClient());
                }
                else
                {
                    System.Threading.Thread.Sleep(DEFAULT_RETRY_INTERVAL);
                }
            }
            // Reached only after Stop; connections already handed to the pool keep running.
            listener.Stop();
            Log.Write("終了フラグが立っているので無限ループを抜けました。");
        }

        /// <summary>
        /// 使えるコマンドのリストを初期化します。
        /// </summary>
        private void CreateCommandList()
        {
            // Keys must be unique; a duplicate key would make Add throw and abort Start.
            commandList.Add(CommonConst.Strings.CommandKey.TEST_REQ_COMMAND, new TestCommand());
            commandList.Add(CommonConst.Strings.CommandKey.GET_PLAYLIST_INDEX_REQ_COMMAND, new GetPlaylistsCommand());
            commandList.Add(CommonConst.Strings.CommandKey.GET_PLAYLIST_DETAIL_REQ_COMMAND, new GetPlaylistDetailCommand());
            commandList.Add(CommonConst.Strings.CommandKey.GET_TRACK_REQ_COMMAND, new GetTrackCommand());
            commandList.Add(CommonConst.Strings.CommandKey.GET_BINARY_TRACK_REQ_COMMAND, new GetBinaryTrackCommand());
            commandList.Add(CommonConst.Strings.CommandKey.TEST_DOWNLOAD_REQ_COMMAND, new TestDownloadCommand());
            commandList.Add(CommonConst.Strings.CommandKey.STATUS_CHECK_REQ_COMMAND, new CheckTunesCommand());
            commandList.Add(CommonConst.Strings.CommandKey.STARTUP_ITUNES_REQ_COMMAND, new StartTunesCommand());
            commandList.Add(CommonConst.Strings.CommandKey.GET_SYSTEM_INFO_COMMAND, new GetSystemInfoCommand());
            commandList.Add(CommonConst.Strings.CommandKey.GET_SYSTEM_LOG_COMMAND, new GetSystemLogCommand());
            commandList.Add(CommonConst.Strings.CommandKey.GET_SERVER_NAME_COMMAND, new GetServerNameCommand());

            commandList.Add(CommonConst.Strings.CommandKey.GET_DOWNLOADED_ARTWORK, new GetDownloadedArtworkCommand());

            commandList.Add(CommonConst.Strings.CommandKey.APPLICATION_UPDATE_COMMAND, new ApplicationUpdateCommand());
        }

        /// <summary>
        /// サーバーを止めます(ループを止める)。
        /// </summary>
        public void Stop()
        {
            // This only clears the flag. The listening loop in Start notices it on its next pass,
            // then stops the listener and returns.
            this._loop = false;
        }

        /// <summary>
        /// ThreadPool スレッドの処理。リクエストの受信時に呼ばれる。
        /// </summary>
        /// <param name="e"></param>
        private void RequestReceived(object e)
        {
            try
            {
                // Disposing the client and its stream when this block ends closes the connection,
                // whether the loop ends normally or by exception.
                using (TcpClient client = e as TcpClient)
                {
                    Log.Write("新しいリクエストを受け取ったスレッドのハッシュ : " + client.GetHashCode());

                    using (NetworkStream stream = client.GetStream())
                    {
                        StreamReader sr = new StreamReader(stream, Consts.ENCODING);
                        StreamWriter writer = null;

                        Dictionary<string, string> reqParams = new Dictionary<string, string>();
                        string s = null;

                        // A null line means the client closed its side; any parameters collected
                        // but not yet ended by the marker are dropped.
                        while ((s = sr.ReadLine()) != null)
                        {
                            // 終了の印
                            if (s == CommonConst.Strings.CommandKey.END_REQUEST_PARAM)
                            {
                                // ここからは必要に応じてデバッグで利用
                                Log.Debug("リクエスト終了時点での、スレッドの終了時間：");
                                Log.Debug("コマンド終了時点のリクエストのリスト");
                                foreach (string key in reqParams.Keys)
                                {
                                    // The password value is replaced with asterisks so it never
                                    // reaches the debug log.
                                    string logValue = key == CommonConst.Strings.CommandKey.COMMON_REQ_PARAM_PASSWORD ? "****" : reqParams[key];
                                    Log.Debug(string.Format("リクエストキー : {0}, リクエストバリュー : {1}", key, logValue));
                                }
                                Log.Debug("終わり");

                                // リクエストの解析
                                if (!reqParams.ContainsKey(CommonConst.Strings.CommandKey.COMMON_REQ_PARAM_COMMAND))
                                {
                                    // A request without a command parameter gets an error reply,
                                    // and its parameters are cleared so the next request starts
                                    // empty.
                                    WriteErrorResponceXml("1. リクエストのコマンドが指定されていません(NO_COMMAND)", stream, writer, reqParams);
                                }
                                else
                                {
                                    string commandStr = reqParams[CommonConst.Strings.CommandKey.COMMON_REQ_PARAM_COMMAND];

                                    if (!commandList.ContainsKey(commandStr))
                                    {
                                        WriteErrorResponceXml("2. " + commandStr + " というコマンドはありません。(NO_COMMAND)", stream, writer, reqParams);
                                    }
                                    else
                                    {
                                        ICommand command = commandList[commandStr];
                                        // Authentication is required by default; only command
                                        // classes marked with NotRequireAuthAttribute skip it.
                                        bool isAuthRequired = ((NotRequireAuthAttribute)System.Attribute.GetCustomAttribute(command.GetType(), typeof(NotRequireAuthAttribute))) == null;
                                        if (isAuthRequired)
                                        {
                                            // パスワードが必要なとき
                                            if (!reqParams.ContainsKey(CommonConst.Strings.CommandKey.COMMON_REQ_PARAM_PASSWORD))
                                            {
                                                WriteErrorResponceXml("3. パスワードをリクエストに含めてください(AUTH_FAILURE)", stream, writer, reqParams);
                                                continue;
                                            }
                                            else
                                            {
                                                AppSettings settings = AppSettings.GetInstance();
                                                string savePassword = settings.Password;
                                                string requestPassword = reqParams[CommonConst.Strings.CommandKey.COMMON_REQ_PARAM_PASSWORD];
                                                // If no password is saved, any value is accepted,
                                                // but the password key must still be present. The
                                                // continue skips running the command after the error
                                                // reply.
                                                if (!string.IsNullOrEmpty(savePassword) && savePassword != requestPassword)
                                                {
                                                    WriteErrorResponceXml("4. パスワードが一致しません(AUTH_FAILURE)", stream, writer, reqParams);
                                                    continue;
                                                }
                                            }
                                        }

                                        // 出力オブジェクトを生成。バイナリー形式でなければ空行を書き込んでフラッシュしておく。
                                        if (System.Attribute.GetCustomAttribute(command.GetType(), typeof(BinaryResponseAttribute)) == null)
                                        {
                                            // Text commands get a UTF-8 writer and an empty line,
                                            // flushed before the command runs. The writer is kept
                                            // and reused for later requests on the same
                                            // connection.
                                            if (writer == null)
                                            {
                                                writer = new StreamWriter(stream, Consts.ENCODING);
                                            }
                                            writer.WriteLine(string.Empty);
                                            writer.Flush();
                                        }
                                        else
                                        {
                                            if (writer == null)
                                            {
                                                // Binary commands get a writer without the empty
                                                // line; they can write to its BaseStream directly,
                                                // as TestDownloadCommand does.
                                                writer = new StreamWriter(stream);
                                            }
                                        }

                                        Log.Write("コマンド実行直前 : " + commandStr);
                                        try

                                        {
                                            command.Execute(reqParams, writer);
                                        }
                                        catch (Exception exep)
                                        {
                                            Log.Write(" スレッド終了処理" + client.GetHashCode());
                                            // Rethrowing leaves the reading loop, so the outer
                                            // catch logs the error and the using blocks close the
                                            // connection.
                                            throw exep;
                                        }

                                        finally
                                        {
                                            // A fresh dictionary lets the next request on the same
                                            // connection start with no leftover parameters.
                                            reqParams = new Dictionary<string, string>();
                                        }
                                    }


                                }
                            }
                            else if (s == CommonConst.Strings.CommandKey.CLOSE_STREAM)
                            {
                                Log.Write("クライアントから接続クローズしたいとの通知を受けました。接続を切り" + client.GetHashCode());
                                if (writer == null)
                                {
                                    writer = new StreamWriter(stream, Consts.ENCODING);
                                }
                                // The end marker is echoed back as the acknowledgement before
                                // break ends the loop and the using blocks close the connection.
                                writer.WriteLine(CommonConst.Strings.CommandKey.END_REQUEST_PARAM);
                                writer.Flush();
                                break;
                            }
                            else if (s == string.Empty)
                            {
                                // 空行は無視する。
                            }
                            else if (s.IndexOf('=') > 0)
                            {
                                // 通常のリクエスト情報
                                string[] keyValue = s.Split('=');
                                // key=value 形式のリクエスト
                                string key = keyValue[0];
                                // Only the first '=' separates key from value. For example,
                                // "album=A=B" splits into three parts that rejoin as the value
                                // "A=B", and "key=" yields an empty value. Lines beginning with
                                // '=' fail the IndexOf test and are logged instead.
                                string value = string.Empty;
                                if (keyValue.Length == 2)
                                {
                                    // key=bar
                                    value = keyValue[1];
                                }
                                else if (keyValue.Length > 2)
                                {
                                    // key=bar=foo
                                    // ->bar=foo
                                    // SyncByAlbumのアルバム名でイコール記号が使われる可能性があるので、リクエスト文字列を作り直す対応
                                    for (int j = 1; j < keyValue.Length; j++)
                                    {
                                        if (j != 1)
                                        {
                                            value += "=";
                                        }
                                        value += keyValue[j];
                                    }
                                }
                                // A key repeated within one request makes Add throw an
                                // ArgumentException. The outer catch then logs it and the
                                // connection ends.
                                reqParams.Add(key, value);
                            }
                            else
                            {
                                // 不正のリクエスト情報
                                Log.Write("通常のリクエスト情報ではないものを受け取りました。" + s + "内容はスルーしました。受信したきた文字列を列挙してみてください。");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure on a connection ends here. It is logged, and no reply is sent to
                // the client.
                Log.Write("クライアントからのリクエストを処理中に例外が発生しました", ex);
            }
        }

        /// <summary>
        /// エラー XMLを書き込みます。
        /// </summary>
        /// <param name="errorMsg"></param>
        /// <param name="stream"></param>
        /// <param name="writer"></param>
        /// <param name="reqParams"></param>
        private void WriteErrorResponceXml(string errorMsg, Stream stream, StreamWriter writer, Dictionary<string, string> reqParams)
        {
            if (writer == null)
            {
                // A writer made here is local: it is not returned, so the caller's writer variable
                // stays null.
                writer = new StreamWriter(stream, Consts.ENCODING, 57000);
            }
            writer.WriteLine(errorMsg);
            writer.WriteLine(CommonConst.Strings.CommandKey.END_REQUEST_PARAM);
            writer.Flush();
            // Clearing empties the dictionary the caller passed in, so parameters from the
            // rejected request do not carry into the next one.
            reqParams.Clear();
        }

        /// <summary>
        /// 開始完了イベントの引数の内容を保持しておくクラス。
        /// </summary>
        public class DaemonStartUpCompletedEventArgs : EventArgs
        {
            /// <summary>
            /// IP アドレスを取得・設定します。
            /// </summary>
            public string IpAddress
            {
                get { return ipAddress; }
                set { ipAddress = value; }
            }
            private string ipAddress;

            /// <summary>
            /// ポート番号を取得・設定します。
            /// </summary>
            public int Port
            {
                get { return port; }
                set { port = value; }
            }
            private int port;
        }
    }
}
