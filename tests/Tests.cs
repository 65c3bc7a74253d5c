/*
 * Drives PowerPointReader, LiveSender and ConnectionForm, with PPTPOINTER_DECKS pointing at a temp
 * deck folder and a loopback TcpListener acting as the phone. These environment variables are
 * process-wide, hence the assembly attribute that turns off parallel runs. Helpers wait at most
 * about ten seconds and pump WinForms messages so form events can run while a test waits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PptPointer {
    public class Tests {
        /// <summary>
        /// Each call makes a fresh folder holding Talk.pptx. Writing the returned .show path starts
        /// the show, and its words choose the slide and the state.
        /// </summary>
        static string Deck(string text) {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(folder, "Talk.pptx"), text);
            Environment.SetEnvironmentVariable("PPTPOINTER_DECKS", folder);
            return Path.Combine(folder, "Talk.pptx.show");
        }

        /// <summary>
        /// Fails the test if nothing connects within ten seconds.
        /// </summary>
        static StreamReader Accept(TcpListener phone) {
            var client = phone.AcceptTcpClientAsync();
            Assert.True(client.Wait(10000));
            return new StreamReader(client.Result.GetStream());
        }

        /// <summary>
        /// A timeout yields the marker text so the failed assertion shows it; a closed stream
        /// yields null.
        /// </summary>
        static string Line(StreamReader phone) {
            var line = phone.ReadLineAsync();
            for (int i = 0; i < 1000 && !line.IsCompleted; i++) { Application.DoEvents(); Thread.Sleep(10); }
            Application.DoEvents();
            return line.IsCompleted ? line.Result : "(nothing came)";
        }

        /// <summary>
        /// Reads the form's private controls by name, so renaming those fields breaks these tests.
        /// </summary>
        static T Field<T>(ConnectionForm form, string name) {
            return (T)typeof(ConnectionForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void ReaderFollowsTheSlideShow() {
            // Slide 1 has the title Intro and two note lines. The separator starts slide 2, whose
            // title line is blank, so Poll must fall back to Slide 2.
            string show = Deck("Intro\nFirst\nSecond\n---\n\nUntitled");
            using (var reader = new PowerPointReader()) {
                reader.Select(reader.List().Single());
                Assert.Equal("waiting", reader.Poll().kind);
                // Slide 1 with a black screen and the laser on; notes joined with \r must come
                // back joined with \n.
                File.WriteAllText(show, "1 black laser");
                Snapshot s = reader.Poll();
                Assert.Equal(new object[] { "slide", "Talk.pptx", "Intro", "First\nSecond", 1, 2, true, true }, new object[] { s.kind, s.title, s.slideTitle, s.notes, s.page, s.pages, s.black, s.pointer });
                File.WriteAllText(show, "2");
                s = reader.Poll();
                Assert.Equal(new object[] { "Slide 2", "Untitled", false, false }, new object[] { s.slideTitle, s.notes, s.black, s.pointer });
                // No slide 9 exists, so SlideShowWindow throws, and Poll must report unavailable
                // instead of failing.
                File.WriteAllText(show, "9");
                Assert.Equal("unavailable", reader.Poll().kind);
                // Without the .show file, SlideShowWindow throws, which must read as ended. After
                // that, List must throw STOP_FIRST and Select an ArgumentException.
                File.Delete(show);
                Assert.Equal("ended", reader.Poll().kind);
                Assert.Equal("STOP_FIRST", Assert.Throws<InvalidOperationException>(() => reader.List()).Message);
                Assert.Throws<ArgumentException>(() => reader.Select(new OpenDeck(null, "Talk.pptx")));
            }
        }

        [Fact]
        public void SenderSendsEachChangeOnceAndWaitsForThePhone() {
            // Takes a free port and releases it, so the sender's first attempt finds nothing
            // listening.
            var phone = new TcpListener(IPAddress.Loopback, 0);
            phone.Start();
            int port = ((IPEndPoint)phone.LocalEndpoint).Port;
            phone.Stop();
            var said = new List<string>();
            using (var sender = new LiveSender()) {
                sender.Status += said.Add;
                sender.Update(new Snapshot { kind = "slide", notes = "Hello", page = 1 });
                sender.Start(new Phone("Test", (ulong)port));
                // One second covers the first failed attempt. The listener then starts during the
                // two-second retry pause, which gives Connecting, Waiting, Connecting, Connected.
                Thread.Sleep(1000);
                phone = new TcpListener(IPAddress.Loopback, port);
                phone.Start();
                using (StreamReader reader = Accept(phone)) {
                    // Keys follow Snapshot's field order, and unset fields appear as null, 0 or
                    // false.
                    Assert.Equal("{\"kind\":\"slide\",\"title\":null,\"slideId\":null,\"slideTitle\":null,\"notes\":\"Hello\",\"page\":1,\"pages\":0,\"truncated\":false,\"black\":false,\"pointer\":null}", Line(reader));
                    Assert.Equal(new[] { "Connecting", "Waiting", "Connecting", "Connected" }, said);
                    // This JSON matches what was already sent, so nothing goes out; the next line
                    // read must carry Next.
                    sender.Update(new Snapshot { kind = "slide", notes = "Hello", page = 1 });
                    Thread.Sleep(300);
                    sender.Update(new Snapshot { kind = "slide", notes = "Next", page = 2 });
                    Assert.Contains("\"notes\":\"Next\"", Line(reader));
                }
            }
        }

        [Fact]
        public void WindowGuidesThenSendsTheShowUntilDisconnectOrClose() {
            var phone = new TcpListener(IPAddress.Loopback, 0);
            phone.Start();
            string phones = ((IPEndPoint)phone.LocalEndpoint).Port + "=Pixel", show = Deck("Intro\nHello\n---\nThanks\nBye");
            Environment.SetEnvironmentVariable("PPTPOINTER_PHONES", phones);
            using (var form = new ConnectionForm()) {
                form.Show();
                Application.DoEvents();
                ComboBox phoneList = Field<ComboBox>(form, "phones"), decks = Field<ComboBox>(form, "decks");
                Button connect = Field<Button>(form, "connect"), refresh = Field<Button>(form, "refresh");
                Label status = Field<Label>(form, "status");
                Assert.Equal("Pixel Talk.pptx Select your phone and presentation, then connect.", phoneList.Items[0] + " " + decks.Items[0] + " " + status.Text);
                connect.PerformClick();
                Assert.Equal("Select a paired phone and an open presentation.", status.Text);
                // ";" gives an empty phone list, which must be reported as Bluetooth off.
                Environment.SetEnvironmentVariable("PPTPOINTER_PHONES", ";");
                refresh.PerformClick();
                Assert.Equal("Turn on Bluetooth and pair your phone first.", status.Text);
                // With phones empty and no PowerPoint, the PowerPoint message must win; once
                // phones are unset too, the Bluetooth message wins.
                Environment.SetEnvironmentVariable("PPTPOINTER_DECKS", null);
                refresh.PerformClick();
                Assert.Equal("Open your presentation in PowerPoint first.", status.Text);
                Environment.SetEnvironmentVariable("PPTPOINTER_PHONES", null);
                refresh.PerformClick();
                Assert.Equal("Turn on Bluetooth and pair your phone first.", status.Text);
                Environment.SetEnvironmentVariable("PPTPOINTER_PHONES", phones);
                Environment.SetEnvironmentVariable("PPTPOINTER_DECKS", Path.GetDirectoryName(show));
                refresh.PerformClick();
                phoneList.SelectedIndex = decks.SelectedIndex = 0;
                connect.PerformClick();
                // While connected, the lists and the refresh button stay disabled.
                Assert.False(phoneList.Enabled || decks.Enabled || refresh.Enabled);
                using (StreamReader reader = Accept(phone)) {
                    Assert.Contains("\"kind\":\"waiting\"", Line(reader));
                    Assert.Equal("Connected. Start the slide show on your PC to follow it.", status.Text);
                    File.WriteAllText(show, "2");
                    Assert.Contains("\"notes\":\"Bye\"", Line(reader));
                    // A second click stops the connection, and the phone then sees the end of the
                    // stream.
                    connect.PerformClick();
                    Assert.Equal("Connection stopped.", status.Text);
                    Assert.Null(Line(reader));
                }
                // The .show file still names slide 2, so the first line after reconnecting already
                // carries Bye.
                phoneList.SelectedIndex = decks.SelectedIndex = 0;
                connect.PerformClick();
                using (StreamReader reader = Accept(phone)) {
                    Assert.Contains("\"notes\":\"Bye\"", Line(reader));
                    // Closing the form must also end the connection.
                    form.Close();
                    Assert.Null(Line(reader));
                }
            }
        }

        [Fact]
        public void WindowSpeaksKoreanByTheUiLanguage() {
            // Switches this thread's UI culture to Korean and restores it in finally, since the
            // other tests expect English text.
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("ko-KR");
            try {
                using (var form = new ConnectionForm()) Assert.Equal("PPT Pointer · PC 연결", form.Text);
            } finally { Thread.CurrentThread.CurrentUICulture = before; }
        }
    }
}
