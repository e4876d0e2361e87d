/*
 * Checks that JsToCs returns sent strings in send order and only once, and that it keeps them when
 * sends on another thread overlap with draining. It also checks that a connect toggle request is
 * reported by a single poll.
 */
using arduinowebusb_wpf;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace tests
{
    // Calls JsToCs as the start page does (send, connect_toggle) and polls it as
    // MainWindow.startThread does (pop_sendbuff, is_connect_toggle_req).
    public class JsToCsTests
    {
        [Fact]
        public void SentCommandsArePoppedInOrderOnce()
        {
            var js = new JsToCs();
            js.send("a");
            js.send("b");

            Assert.Equal(new[] { "a", "b" }, js.pop_sendbuff());
            // The first pop empties the buffer, so a second pop finds nothing.
            Assert.Empty(js.pop_sendbuff());
        }

        [Fact]
        public void CommandsSentWhileDrainingAreNotLost()
        {
            var js = new JsToCs();
            var popped = new List<string>();
            var page = Task.Run(() =>
            {
                for (int i = 0; i < 100000; i++)
                {
                    js.send(i.ToString());
                }
            });
            while (!page.IsCompleted)
            {
                popped.AddRange(js.pop_sendbuff());
            }
            // A last pop after the task ends collects sends that landed after the final loop poll.
            popped.AddRange(js.pop_sendbuff());

            Assert.Equal(Enumerable.Range(0, 100000).Select(i => i.ToString()), popped);
        }

        [Fact]
        public void ConnectToggleIsTakenByOnePoll()
        {
            var js = new JsToCs();
            Assert.False(js.is_connect_toggle_req());

            js.connect_toggle();
            // Two toggles before a poll still give only one true, so requests do not add up.
            js.connect_toggle();

            Assert.True(js.is_connect_toggle_req());
            Assert.False(js.is_connect_toggle_req());
        }
    }
}
