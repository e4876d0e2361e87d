/*
 * Holds the two start-up settings, the page address to open and the device name used to look up
 * the port, with built-in defaults that the settings file may replace.
 */
namespace arduinowebusb_wpf
{
    public class Information
    {
        public string openURL
        {
            get { return _openURL; }
            set { _openURL = value; }
        }
        public string device_name
        {
            get { return _device_name; }
            set { _device_name = value; }
        }

        //URLを定義

        private string _openURL = "https://www.robot-maker.example/webusb/programland/index.html";

        private string _device_name = "Arduino Leonard";

        public Information()
        {
        }
    }
}
