/*
 * Exposes a COM-visible object that the web page calls to save and load block XML through file
 * dialogs, to queue command strings, and to ask for a connect or disconnect. The serial polling
 * thread drains the queue with pop_sendbuff and polls is_connect_toggle_req, so the page never
 * reaches the device itself. fpath is shared by saveFile and loadFile, so each dialog reopens on
 * the last file chosen in either.
 */
using Microsoft.Win32;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace arduinowebusb_wpf
{
    /// <summary>
    /// JavaScriptから呼ばれるクラス
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
    public class JsToCs
    {
        /// <summary>
        /// Last file chosen in either dialog; empty means no file yet, so the dialogs open with no
        /// preset name or folder, and newFile returns to that state.
        /// </summary>
        private string fpath = "";
        public List<string> sendstr = new List<string>();
        /// <summary>
        /// Guards sendstr between the page's thread and the serial thread.
        /// </summary>
        private readonly object sendlock = new object();

        /// <summary>
        /// Set by connect_toggle and cleared by is_connect_toggle_req, so each press is reported to
        /// one poll only.
        /// </summary>
        private bool connect_toggle_req = false;

        /// <summary>
        /// 接続ボタンの押下
        /// </summary>
        /// <returns></returns>
        public bool is_connect_toggle_req()
        {
            if (connect_toggle_req)
            {
                connect_toggle_req = false;
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// 新規作成
        /// </summary>
        public void newFile()
        {
            fpath = "";
        }

        /// <summary>
        ///　XMLファイルを保存する
        /// </summary>
        /// <param name="xml">XML文字列</param>
        public void saveFile(string xml)
        {
            SaveFileDialog saveDlg = new SaveFileDialog();
            saveDlg.FilterIndex = 1;
            saveDlg.Filter = "xml ファイル(.xml)|*.xml";

            if (fpath.Length > 0)
            {
                saveDlg.FileName = Path.GetFileName(fpath);
                saveDlg.InitialDirectory = Path.GetDirectoryName(fpath);
            }

            //　ダイアログを表示する
            if (saveDlg.ShowDialog() == true)
            {
                fpath = saveDlg.FileName;

                //　ファイルを保存する
                using (Stream stream = saveDlg.OpenFile())
                {
                    using(StreamWriter writer = new StreamWriter(stream))
                    {
                        writer.Write(xml);
                    }
                }
            }
        }

        /// <summary>
        /// XMLファイルを開く
        /// </summary>
        /// <returns></returns>
        public string loadFile()
        {
            string xml = "";
            OpenFileDialog openDlg = new OpenFileDialog();
            openDlg.FilterIndex = 1;
            openDlg.Filter = "xml ファイル(.xml)|*.xml";

            if (fpath.Length>0)
            {
                openDlg.FileName = Path.GetFileName(fpath);
                openDlg.InitialDirectory = Path.GetDirectoryName(fpath);
            }

            //　ダイアログを表示する
            if (openDlg.ShowDialog() == true)
            {
                fpath = openDlg.FileName;
                using (Stream stream = openDlg.OpenFile())
                {
                    // The second argument lets StreamReader pick the encoding from a byte order
                    // mark, falling back to UTF-8 when there is none.
                    xml = new StreamReader(stream, true).ReadToEnd();
                }
            }

            // A cancelled dialog returns an empty string and leaves fpath unchanged.
            return xml;
        }

        /// <summary>
        /// 送信バッファにデータを追加
        /// </summary>
        /// <param name="send"></param>
        public void send(string send)
        {
            lock (sendlock)
            {
                sendstr.Add(send);
            }
        }

        /// <summary>
        /// 送信バッファのデータを取り出す
        /// </summary>
        /// <returns></returns>
        public string[] pop_sendbuff()
        {
            lock (sendlock)
            {
                var strs = sendstr.ToArray();
                // Swaps in a new list under the lock instead of clearing, so the returned array
                // keeps every string queued so far and later sends land in the fresh list.
                // Example: three queued strings come back as a three-element array and the buffer
                // is then empty.
                sendstr = new List<string>();

                return strs;
            }
        }

        /// <summary>
        /// 接続/切断ボタンイベント
        /// </summary>
        public void connect_toggle()
        {
            connect_toggle_req = true;
        }
    }
}
