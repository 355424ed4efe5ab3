using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ElectronicFundTransfer.Tests
{
    /// <summary>
    /// Three terminal stand-ins (stubs/edc_terminal.py) for the whole class: one that answers, whose
    /// batch the tests share one at a time, a silent one, and one that sends a byte every 20 ms.
    /// </summary>
    public class Terminals : IDisposable
    {
        /// <summary>
        /// A fresh folder for each fixture keeps its port files and out.txt apart from other runs.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "edc-" + Guid.NewGuid().ToString("N"));
        private readonly Process[] _terminals;

        public Terminals()
        {
            Directory.CreateDirectory(Dir);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the build folder until one holds the stub. TrimEnd drops the trailing
            // slash of BaseDirectory, without which GetDirectoryName would return the same folder.
            while (!File.Exists(Path.Combine(root, "stubs", "edc_terminal.py")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string script = Path.Combine(root, "stubs", "edc_terminal.py");
            _terminals = new[]
            {
                Process.Start(new ProcessStartInfo("python3", script + " " + Port) { UseShellExecute = false }),
                Process.Start(new ProcessStartInfo("python3", script + " " + SilentPort + " --silent") { UseShellExecute = false }),
                Process.Start(new ProcessStartInfo("python3", script + " " + SlowPort + " --trickle 20") { UseShellExecute = false })
            };
            // Waits up to 100 × 100 ms = 10 s for all three port files, then goes on either way.
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(SilentPort) && File.Exists(SlowPort)); i++)
                Thread.Sleep(100);
        }

        public string Port { get { return Path.Combine(Dir, "ttyEDC"); } }
        public string SilentPort { get { return Path.Combine(Dir, "ttySilent"); } }
        public string SlowPort { get { return Path.Combine(Dir, "ttySlow"); } }

        public void Dispose()
        {
            // The stubs are stopped first, since their port files live in Dir.
            foreach (Process terminal in _terminals)
                terminal.Kill();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// One Terminals serves every test here. xunit runs the tests of one class one after another,
    /// so the shared batch sees one transaction at a time.
    /// </summary>
    public class TransactionTests : IClassFixture<Terminals>
    {
        private readonly Terminals _terminals;
        private string Output { get { return Path.Combine(_terminals.Dir, "out.txt"); } }
        // xunit runs a shadow copy of the test assembly, so the program is looked up in the build folder.
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElectronicFundTransfer.exe");

        public TransactionTests(Terminals terminals)
        {
            _terminals = terminals;
        }

        /// <summary>
        /// Starts the program as the point-of-sale program does, with the port settings, sequence,
        /// source and destination filled in before the given arguments.
        /// </summary>
        private Process Start(string port, string arguments)
        {
            // Clears the last result, so a run that writes nothing makes the read fail instead of
            // passing on old output.
            File.Delete(Output);
            // Order: output file, 9600 baud, 8 data bits, one stop bit, no parity, port, then
            // sequence 01, source 1234 and destination 5678.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + Output + " 9600 8 One None " + port + " 01 1234 5678 " + arguments);
            start.UseShellExecute = false;
            start.WorkingDirectory = _terminals.Dir;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        private string[] Run(string port, string arguments)
        {
            using (Process program = Start(port, arguments))
                Assert.True(program.WaitForExit(60000), "the program did not end by itself");
            // CR is dropped and the text split on LF, so a trailing newline leaves a final empty
            // element.
            return File.ReadAllText(Output).Replace("\r", "").Split('\n');
        }

        private string[] Run(string arguments)
        {
            // Adds the usual timeout pair. Tests that need another pair pass it through the
            // two-argument overload.
            return Run(_terminals.Port, arguments + " 1000,10000");
        }

        [Fact]
        public void Sale_WritesTheApprovedFields()
        {
            string[] sale = Run("A1 123.45 0 4111111111111111 JOHN_DOE 01");

            Assert.True(sale.Length >= 28);
            Assert.Equal("00", sale[0]);
            Assert.Equal("A1", sale[5]);
            Assert.Equal("123.45", sale[11]);
            Assert.Equal("4111111111111111", sale[13]);
            // The underscore in the name argument comes back as a space.
            Assert.Equal("JOHN DOE", sale[16]);
            Assert.Equal(6, sale[20].Length);
        }

        [Fact]
        public void Void_OfTheSalesInvoice_IsApproved_AndOfAnUnknownOne_Declined()
        {
            string invoice = Run("A1 20.00 0 5500000000000004 ANN 02")[18];

            // int.Parse drops any leading zeros of the invoice, yet field 18 must match the sale's
            // own text.
            string[] voided = Run("A2 0 " + int.Parse(invoice) + " 0 X 02");
            Assert.Equal("00", voided[0]);
            Assert.Equal("A2", voided[5]);
            Assert.Equal(invoice, voided[18]);
            // Amounts are written without trailing zeros: 20.00 gives "20" and 10.50 gives "10.5".
            Assert.Equal("20", voided[11]);

            // An unknown invoice gives only the response code; the empty element is the trailing
            // newline.
            Assert.Equal(new[] { "12", "" }, Run("A2 0 999999 0 X 02"));
        }

        [Fact]
        public void Refund_IsApproved()
        {
            string[] refund = Run("B1 10.50 0 4111111111111111 JOHN_DOE 01");

            Assert.Equal("00", refund[0]);
            Assert.Equal("B1", refund[5]);
            Assert.Equal("10.5", refund[11]);
        }

        [Fact]
        public void Settlement_ReportsEachHost_ThenTheEmptyBatch()
        {
            // Settles first, so transactions left by earlier tests are not counted. Host 01 then
            // totals 10.00 + 20.50 = 30.50.
            Run("A3 0 0 0 X 01");
            Run("A1 10.00 0 4111111111111111 A 01");
            Run("A1 20.50 0 4111111111111111 B 01");
            Run("B1 5.00 0 5500000000000004 C 02");

            string report = string.Join("\n", Run("A3 0 0 0 X 01"));
            // Hosts are split by a line of 40 dashes, so exactly two pieces mean exactly two
            // hosts.
            string[] hosts = report.Split(new[] { new string('-', 40) }, StringSplitOptions.None);
            Assert.Equal(2, hosts.Length);
            Assert.Contains("HOST        : HOST01", hosts[0]);
            Assert.Contains("SALES            2     RM          30.50", hosts[0]);
            Assert.Contains("REFUNDS          0     RM           0.00", hosts[0]);
            Assert.Contains("HOST        : HOST02", hosts[1]);
            Assert.Contains("SALES            0     RM           0.00", hosts[1]);
            Assert.Contains("REFUNDS          1     RM           5.00", hosts[1]);
            Assert.Contains("Settlement Successful", hosts[1]);

            // The batch was emptied by the settlement just above.
            Assert.Equal("-15", Run("A3 0 0 0 X 01")[0]);
        }

        [Fact]
        public void Echo_WritesZero()
        {
            Assert.Equal("0", Run("E1 0 0 0 X 01")[0]);
        }

        [Fact]
        public void NoAnswerInTime_WritesTimeOut()
        {
            Assert.Equal("-3", Run(_terminals.SilentPort, "A1 1.00 0 4111111111111111 A 01 1000,3000")[0]);
        }

        [Fact]
        public void CancelBeforeAnyAnswer_WritesCancelled()
        {
            using (Process program = Start(_terminals.SilentPort, "A1 1.00 0 4111111111111111 A 01 1000,30000"))
            {
                // Space presses the focused button of the Sale window before the silent terminal
                // answers anything.
                Xdotool("windowfocus --sync " + Window("\\[ Sale \\]") + " key space");

                Assert.True(program.WaitForExit(20000), "Cancel did not end the program");
            }
            Assert.Equal("-6", File.ReadAllLines(Output)[0]);
        }

        [Fact]
        public void CloseBoxWhileWaiting_IsRefused_AndTheReplyStillArrives()
        {
            using (Process program = Start(_terminals.Port, "A1 1.00 0 4111111111111111 A 01 1000,10000"))
            {
                // Only waits for the waiting window to appear; its id is not needed.
                Window("Waiting for response");
                // What a window manager sends when the close box is clicked.
                string close = "from Xlib import display, protocol, X; import sys; d = display.Display(); "
                    + "w = d.create_resource_object('window', int(sys.argv[1])); w.send_event(protocol.event.ClientMessage("
                    + "window=w, client_type=d.intern_atom('WM_PROTOCOLS'), data=(32, [d.intern_atom('WM_DELETE_WINDOW'), X.CurrentTime, 0, 0, 0]))); d.flush()";
                // The program must ignore the close request, keep waiting and write the approved
                // reply.
                Process.Start("/usr/bin/python3", "-c \"" + close + "\" " + Window("\\[ Sale \\]")).WaitForExit();

                Assert.True(program.WaitForExit(20000), "the program did not end by itself");
            }
            Assert.Equal("00", File.ReadAllLines(Output)[0]);
        }

        [Fact]
        public void ReplyWhoseLastReadIsOneByte_IsTakenAtTheOverallTimeout()
        {
            // The inner check would come after the overall limit, by which the whole echo reply is in.
            Assert.Equal("0", Run(_terminals.SlowPort, "E1 0 0 0 X 01 10000,3000")[0]);
        }

        [Fact]
        public void ReplyCutShortByTheOverallTimeout_WritesTooShort_ForASaleAndASettlement()
        {
            // The sale stands in the terminal's batch all the same, so there is a host to settle.
            foreach (string arguments in new[] { "A1 1.00 0 4111111111111111 A 01", "A3 0 0 0 X 01" })
                using (Process program = Start(_terminals.SlowPort, arguments + " 10000,2000"))
                {
                    // The reply's fault is shown in a message box, which the cashier closes.
                    Xdotool("windowfocus --sync " + Window("^OK$") + " key space");

                    Assert.True(program.WaitForExit(20000), "the program did not end by itself");
                    Assert.Equal("-5", File.ReadAllLines(Output)[0]);
                    // The rest of the reply still comes down the line, to no one.
                    Thread.Sleep(1500);
                }
        }

        /// <summary>
        /// Polls up to 100 times at 200 ms, about 20 s, and returns "" if nothing matches. The name
        /// is a regular expression, hence the escaped brackets and anchors.
        /// </summary>
        private static string Window(string name)
        {
            string window = "";
            for (int i = 0; i < 100 && window == ""; i++)
            {
                Thread.Sleep(200);
                window = Xdotool("search --name \"" + name + "\"").Trim();
            }
            return window;
        }

        private static string Xdotool(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("xdotool", arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process xdotool = Process.Start(start))
            {
                // The output is read before waiting, so a full pipe cannot stall xdotool.
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void PortThatCannotBeOpened_WritesPortError()
        {
            // No stub creates ttyNone, so opening it fails.
            Assert.Equal("-2", Run(Path.Combine(_terminals.Dir, "ttyNone"), "E1 0 0 0 X 01 1000,10000")[0]);
        }

        [Fact]
        public void TooFewArguments_WritesParameterError_AndEnds()
        {
            // Only the output file and baud are given. The program must write -1 and close its own
            // dialog.
            using (Process program = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + Output + " 9600") { UseShellExecute = false }))
                Assert.True(program.WaitForExit(30000), "the dialog stayed open");
            Assert.Equal("-1", File.ReadAllLines(Output)[0]);
        }
    }
}
