/*
 * Hosts a WebView2 page and bridges it to a USB serial device through the native webusb_serial
 * library. The constructor starts a background polling loop, begins WebView2 start-up and reads
 * settings.ini over the defaults in information; each completed navigation hands the page the
 * CsClass host object. The loop waits for a connect toggle, finds the device's COM port by name,
 * opens it, then repeatedly drains the page's send queue, writes each string, reads one reply and
 * passes it to the page on the UI thread. _comm and CsClass's flag and queue are shared between
 * the UI thread and the polling thread.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace arduinowebusb_wpf
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// WebSerial処理用スレッドの処理間隔
        /// </summary>
        private const int THREAD_INTERVAL = 33;

        /// <summary>
        /// 設定ファイル名
        /// </summary>
        private const string SETTING_FILE_NAME = "settings.ini";


        //プロパティ通知
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 通信ログ
        /// </summary>
        private string consoleText = "";

        /// <summary>
        /// コンソールに出力するログ文字列
        /// </summary>
        /// <param name="s"></param>
        public void appendLogLine(string s)
        {
            appendLog(s + "\n");
        }

        /// <summary>
        /// コンソールに出力するログ文字列
        /// </summary>
        /// <param name="s"></param>
        public void appendLog(string s)
        {
            lock (consoleText)
            {
                consoleText += s;
            }
            Console.WriteLine(s);
        }

        /// <summary>
        /// Hands back all log text gathered since the last call and empties the buffer, so each
        /// piece of text is returned at most once.
        /// </summary>
        public string getLog()
        {
            string ret = "";
            lock (consoleText)
            {
                ret = String.Copy(consoleText);
                consoleText = "";
            }
            return ret;
        }


        /// <summary>
        /// 接続中フラグ
        /// </summary>
        private bool _comm = false;

        /// <summary>
        /// COM番号プロパティ
        /// </summary>
        public string selComPort
        {
            get { return _selComPort; }
            set { _selComPort = value; NotifyPropertyChanged("selComPort"); }
        }

        /// <summary>
        /// ボタンのイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_connect_Click(object sender, RoutedEventArgs e)
        {
            // Goes through the comm property so bindings on comm and buttontext refresh; the
            // polling loop sees the new _comm on its next pass.
            comm = !_comm;
        }

        /// <summary>
        /// ボタンの表示
        /// </summary>
        public string buttontext
        {
            // Label follows _comm: 切断 while connected, 接続 otherwise; comm's setter raises the
            // change for this property.
            get
            {
                if (_comm)
                    return "切断";
                else
                    return "接続";
            }
        }

        /// <summary>
        /// スレッド終了フラグ
        /// </summary>
        private bool threadExit
        {
            // The polling loop keeps running while this is false; startThread clears it before the
            // loop starts.
            get; set;
        }

        /// <summary>
        /// 接続中フラグ
        /// </summary>
        public bool comm
        {
            // The setter also raises buttontext, because that label is derived from _comm.
            get { return _comm; }
            set { _comm = value; 
                NotifyPropertyChanged("comm");
                NotifyPropertyChanged("buttontext");
            }
        }

        //CSのクラスを定義
        private Information information = new Information();
        /// <summary>
        /// Host object given to the page as "class" after each navigation; the polling thread reads
        /// its toggle flag and send queue.
        /// </summary>
        private JsToCs CsClass = new JsToCs();

        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// 選択しているポート番号
        /// </summary>
        private string _selComPort = "COM24";

        /// <summary>
        /// ポート番号リストプロパティ
        /// </summary>
        public List<string> portList
        {
            get { return _portList; }
            set { _portList = value; NotifyPropertyChanged("portList"); }
        }

        /// <summary>
        /// ポート番号リスト変数
        /// </summary>
        public List<string> _portList = new List<string>();

        //webusb_serial.dllでエクスポートされている関数を定義
        [DllImport("webusb_serial.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int _webusb_Open(out IntPtr dev, uint numDevice);
        /// <summary>
        /// Results of open, write and read are tested against zero below, and zero ends the
        /// session.
        /// </summary>
        [DllImport("webusb_serial.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int _webusb_Close(IntPtr dev);
        [DllImport("webusb_serial.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int _webusb_Write(IntPtr dev, byte[] sendbuf, uint data_len, IntPtr len);
        [DllImport("webusb_serial.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int _webusb_Read(IntPtr dev, byte[] readbuf, uint readlen, IntPtr len);
        /// <summary>
        /// The loop below treats a negative result as not found and otherwise builds the port name
        /// as "COM" plus the number.
        /// </summary>
        [DllImport("webusb_serial.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int _webusb_Getport(byte[] target_port_name);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MainWindow()
        {
            //各コントロールの初期化
            InitializeComponent();

            // Makes this window its own binding source, which is why its properties raise
            // PropertyChanged.
            DataContext = this;

            //スレッドの開始
            startThread();

            //WebView2の初期化
            InitializeAsync();

            //初期値用ファイルの読み込み
            if (System.IO.File.Exists(SETTING_FILE_NAME))
            {
                // A missing or unreadable file keeps the defaults, since the exception is
                // swallowed.
                try
                {
                    using (StreamReader sr = new StreamReader(SETTING_FILE_NAME, Encoding.GetEncoding("UTF-8")))
                    {
                        // Line one is the page address, line two the device name; a missing or
                        // empty line keeps that default.
                        string _tmp_url = sr.ReadLine();
                        string _tmp_device_name = sr.ReadLine();

                        if (!string.IsNullOrEmpty(_tmp_url))
                        {
                            information.openURL = _tmp_url;
                        }
                        if (!string.IsNullOrEmpty(_tmp_device_name))
                        {
                            information.device_name = _tmp_device_name;
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        private async void setwinappmode()
        {
            await webView.ExecuteScriptAsync("set_windows_appmode(true)");
        }
        private async void setrecvbuff(string recvbuf)
        {
            // Backslash is escaped first, then quotes and line breaks, so the reply is embedded as
            // one JavaScript string literal; escaping backslash later would double the backslashes
            // added here. Example: the reply ok followed by CR LF becomes ok\r\n as escape
            // sequences inside the quotes.
            recvbuf = recvbuf.Replace("\\", "\\\\");
            recvbuf = recvbuf.Replace("\"", "\\\"");
            recvbuf = recvbuf.Replace("\r", "\\r");
            recvbuf = recvbuf.Replace("\n", "\\n");

            // The argument gets a space before the closing quote, so the page receives the reply
            // plus one trailing space.
            await webView.ExecuteScriptAsync("parserecvcmd(\"" + recvbuf + " \")");
        }
        private async void setconnectstatus(bool flag)
        {
            string script = "";
            if(flag)
            {
                script = "true";
            }
            else
            {
                script = "false";
            }
            await webView.ExecuteScriptAsync("set_isconnect_win("+script+ ")");
        }

        /// <summary>
        /// WebViewの読み込み完了時のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                if (webView.CoreWebView2 != null)
                {
                    // Runs on every completed navigation, so after any reload the host object is
                    // registered again and the app mode and connection state are pushed again.
                    webView.CoreWebView2.AddHostObjectToScript("class", CsClass);
                    this.Title = webView.CoreWebView2.DocumentTitle;

                    setwinappmode();
                    setconnectstatus(_comm);
                }
                else
                {
                    MessageBox.Show("CoreWebView2==null");
                }
            }
            catch (Exception ex)
            {
                // Any failure here is shown in a message box instead of ending the app.
                MessageBox.Show( ex.ToString());
            }
        }

        /// <summary>
        /// WebViewを初期化します
        /// </summary>
        private async void InitializeAsync()
        {
            //CoreWebView2.Environmentの作成（引数省略）
            await webView.EnsureCoreWebView2Async(null);
            //表示するURLを設定
            webView.CoreWebView2.Navigate(information.openURL);
            //織り込み完了後の処理
            webView.NavigationCompleted += WebView_NavigationCompleted;
            // Turns off the browser's built-in right-click menu inside the page.
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        }

        /// <summary>
        /// シリアル通信処理スレッドの処理
        /// </summary>
        public async void startThread()
        {
            //スレッド終了flag初期化
            threadExit = false;

            //スレッド開始
            await Task.Run(() =>
            {
                //スレッドの終了が指令されるまでループ
                while (!threadExit)
                {
                    //接続ボタンが押されたイベント
                     if (CsClass.is_connect_toggle_req())
                    {
                        // A toggle from the page flips _comm directly, not through the comm
                        // setter, so no change notice is raised for this flip.
                        _comm = !_comm;
                    }

                    //接続中フラグ
                    if (_comm == true)
                    {
                        //接続しているポート番号を取得する
                        //複数台になった場合は、ポート番号指定可能
                        int target_port = _webusb_Getport(System.Text.Encoding.GetEncoding("Shift_JIS").GetBytes(information.device_name));

                        //ポート番号の取得に成功したらCOM番号を計算して表示
                        if (target_port >= 0)
                        {
                            // Example: port 5 gives COM5; a negative result leaves selComPort
                            // empty, and the session block below is skipped.
                            selComPort = "COM" + target_port.ToString();
                        }
                        else
                        {
                            selComPort = "";
                        }

                        //COM番号が取得できたら
                        if (!String.IsNullOrEmpty(selComPort))
                        {
                            //デバイスID（_webusb_Openが設定する）
                            IntPtr devHandle = IntPtr.Zero;
                            //返答バッファ（通信終了時に解放）
                            IntPtr rlen = IntPtr.Zero;

                            // A failed open, or anything thrown inside, goes to the catch, which
                            // logs the message and closes the handle only if open succeeded.
                            try
                            {
                                //送信コマンドリストインスタンス作成
                                List<string> sendstrs = new List<string>();

                                //ロボットに接続します...と表示
                                appendLogLine("ロボットに接続します...");
                                //ポートをオープン
                                if (_webusb_Open(out devHandle, (uint)target_port) == 0)
                                {
                                    //オープン失敗だったら、クローズせずに通信終了
                                    devHandle = IntPtr.Zero;
                                    // devHandle was cleared just above, so the catch does not
                                    // close a handle that never opened.
                                    throw new IOException("ポートをオープンできません。");
                                }
                                appendLogLine("ロボットに接続しました。");
                                //接続成功だったら、ボタンの文字列を「切断」に変更する
                                this.Dispatcher.Invoke(() =>
                                {
                                    // setconnectstatus runs ExecuteScriptAsync, so it is
                                    // marshalled onto the UI thread that owns webView.
                                    setconnectstatus(true);
                                });

                                //返答バッファ確保
                                rlen = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(Int32)));

                                //切断ボタンまでループ
                                while (!threadExit && _comm == true)
                                {
                                    //送信コマンドリスト追加
                                    sendstrs.AddRange(CsClass.pop_sendbuff());


                                    //送信データ数だけループ
                                    foreach (string sendstr in sendstrs)
                                    {
                                        //送信コマンドリストから取得し、送信
                                        byte[] rbuf = new byte[256];

                                        // Commands go out as ASCII, so characters outside that
                                        // range become '?' bytes.
                                        byte[] word_buf = System.Text.Encoding.ASCII.GetBytes(sendstr);
                                        // Write and read share rlen as the native length
                                        // out-parameter; its value is not read back here.
                                        if (_webusb_Write(devHandle, word_buf, (uint)word_buf.Length, rlen) == 0)
                                        {
                                            //送信エラーだったら、通信終了
                                            _comm = false;
                                            // A failed write clears _comm and drops the rest of
                                            // this batch, since sendstrs is replaced after the
                                            // foreach.
                                            break;
                                        }

                                        //送信完了したら受信
                                        if (_webusb_Read(devHandle, rbuf, (uint)rbuf.Length, rlen) == 0)
                                        {
                                            //受信エラーだったら、通信終了
                                            _comm = false;
                                            break;
                                        }

                                        //受信に成功したら、文字列に変換しUIに出力
                                        string rbuf_str = System.Text.Encoding.ASCII.GetString(rbuf);
                                        // The 256-byte buffer starts zero-filled, so the text ends
                                        // at the first NUL; a reply filling all 256 bytes has none
                                        // and is kept whole. Example: "OK" followed by 254 zeros
                                        // gives "OK".
                                        int null_pos = rbuf_str.IndexOf('\0');
                                        if (null_pos >= 0)
                                        {
                                            rbuf_str = rbuf_str.Substring(0, null_pos);
                                        }
                                        // Invoke blocks this thread until the UI thread has run
                                        // setrecvbuff for this reply.
                                        this.Dispatcher.Invoke(() =>
                                        {
                                            setrecvbuff(rbuf_str);
                                        });
                                    }

                                    //送信バッファ初期化
                                    sendstrs = new List<string>();

                                    //インターバル
                                    System.Threading.Thread.Sleep(THREAD_INTERVAL);

                                    //接続ボタンが押されたイベント
                                    if (CsClass.is_connect_toggle_req())
                                    {
                                        // Checked after the sleep, so a disconnect request ends
                                        // the session within about one 33 ms interval plus the
                                        // time to send the current batch.
                                        _comm = !_comm;
                                    }
                                }

                                //デバイスをクローズ
                                _webusb_Close(devHandle);
                            }
                            catch (Exception e)
                            {
                                //例外発生イベント
                                appendLogLine("通信に失敗しました:" + e.Message);
                                Console.WriteLine(e.Message);
                                //デバイスをクローズ
                                if (devHandle != IntPtr.Zero)
                                {
                                    _webusb_Close(devHandle);
                                }
                            }
                            //返答バッファ解放
                            Marshal.FreeCoTaskMem(rlen);
                            // rlen is freed on both paths; it is still zero when open failed, and
                            // freeing zero does nothing.
                            appendLogLine("通信を終了します。");
                        }
                        //外部から切断された場合も切断する
                        comm = false;

                        // Reached after every session and after a failed port lookup, so the page
                        // is always told it is disconnected before the loop polls again.
                        this.Dispatcher.Invoke(() =>
                        {
                            setconnectstatus(false);
                        });
                    }

                    //インターバル
                    System.Threading.Thread.Sleep(16);
                }
            });
        }
    }
}
