/*
 * Sends one card-terminal request over a serial port, driven by command-line arguments, and writes
 * the outcome to a text file named by argument 0. When the form is shown, it reads the port
 * settings and timeouts, opens the port and builds a framed request in ExecuteProcess. It then
 * spins in a DoEvents loop until the static bExit flag is set. The DataReceived handler appends
 * each incoming byte to cHexData as an uppercase hex token. A one-second timer checks that text
 * for a complete frame, and an overall timer ends the wait when its interval runs out. Once a
 * reply is accepted, ConvertRawData picks a parser by the command byte, and the parser writes a
 * status, a field list or a settlement report; failures and cancellation write a negative ErroCode
 * value instead.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using tormetra;

namespace ElectronicFundTransfer
{
    /// <summary>
    /// A fixed, topmost dialog whose only user input is the Cancel button; the window refuses to
    /// close until an outcome has set bExit.
    /// </summary>
    public class ElectronicFundTransferForm : Form
    {
        /// <summary>
        /// One port shared by all instances of the form; arguments 1 to 5 configure it in
        /// fm_EDC_Shown, and it is closed once an outcome is reached.
        /// </summary>
        private static SerialPort comport = new SerialPort();
        /// <summary>
        /// Ends the wait loop in fm_EDC_Shown and is the only thing that lets fm_EDC_FormClosing
        /// allow the window to close.
        /// </summary>
        private static bool bExit = false;
        /// <summary>
        /// Overall reply timer: SendData sets its interval to iTimeOut milliseconds, and its Tick
        /// ends the wait whatever has arrived by then.
        /// </summary>
        private static Timer receivedData = new Timer();
        /// <summary>
        /// Each code is written as its integer text, such as "-3", as the whole content of the
        /// output file; all failures are negative.
        /// </summary>
        private enum ErroCode
        {
            Err_Success = 0,
            Err_Parameter = -1,
            Err_Comport = -2,
            Err_System_Time_Out = -3,
            Err_CRC = -4,
            Err_IncorrectDataReceivedFormat = -5,
            Err_User_Cancel = -6,
            Err_General = -9,
            Err_Settlement_Empty = -15
        }
        /// <summary>
        /// Gives the number that is written to the output file for a code.
        /// </summary>
        private static int GetEnumValue(ErroCode code)
        {
            return (int)code;
        }
        /// <summary>
        /// Arguments: 0 output file, 1 baud rate, 2 data bits, 3 stop bits name, 4 parity name, 5
        /// port name, 6 sequence byte, 7 and 8 source and destination IDs, 9 command, 10 amount, 11
        /// invoice, 12 PAN, 13 holder name, 14 card type, 15 "inner,total" timeouts in ms, optional
        /// 16 debug flag.
        /// </summary>
        private static string[] aAllParam;
        /// <summary>
        /// Parsed sale, void or refund reply: slot 0 holds the status and slots 1 to 27 follow the
        /// iResp constants; it is written out in index order, one slot per line.
        /// </summary>
        private static string[] aResult = new string[28];
        /// <summary>
        /// Taken from argument 0; each writeToFile call replaces its contents, so the last value
        /// written is the result.
        /// </summary>
        private static string cOutputFile;
        /// <summary>
        /// Everything received so far, as uppercase two-digit hex tokens each followed by a space;
        /// bytes 06 and 02 arrive as "06 02 ", and the parsers split this text back into tokens.
        /// </summary>
        private static string cHexData = string.Empty;
        /// <summary>
        /// Byte count of the most recent DataReceived read, used in the cancel test and in debug
        /// dumps.
        /// </summary>
        private static int bytes = 0;
        /// <summary>
        /// Running total of bytes received; zero or one byte in all is treated as no reply.
        /// </summary>
        private static int iTotBytes = 0;
        /// <summary>
        /// Sequence text from argument 6, copied into the parsed reply in place of the reply's own
        /// sequence token.
        /// </summary>
        private static string cSeq;
        /// <summary>
        /// The command byte sent at request position 6; it picks the parser in ConvertRawData and
        /// gates the length-based frame check.
        /// </summary>
        private static byte bCmdType;
        private const int iPosTimeOut = 15;
        /// <summary>
        /// Ticks every 1000 ms once the request is sent, counting down both displayed time and the
        /// interval between frame checks.
        /// </summary>
        private static Timer innerTimer = new Timer();
        /// <summary>
        /// Holds two millisecond countdowns: Counter for the displayed remaining time and
        /// InnerCountDownCounter for the gap between frame checks.
        /// </summary>
        public static countdownCounter countCounter = new countdownCounter();
        /// <summary>
        /// STX opens the request and ETX is written to its last byte.
        /// </summary>
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const string cMsg_Disconnecting = "Disconnecting...";
        private const string cMsg_Received_Successfully = "Data Received Successfully...";
        #region Response Fields
        /// <summary>
        /// Slot numbers in aResult for each reply field, in the order they appear in the output
        /// file; slot 0 is left for the status copy.
        /// </summary>
        private const int iRespSTX = 1;
        private const int iRespSeqNum = 2;
        private const int iRespSourceID = 3;
        private const int iRespDestinationID = 4;
        private const int iRespCommandID = 5;
        private const int iRespDataLen = 6;
        private const int iRespStatusCode = 7;
        private const int iRespTerminalID = 8;
        private const int iRespMerchantID = 9;
        private const int iRespTransDateTime = 10;
        private const int iRespTransAmt = 11;
        private const int iRespPANLen = 12;
        private const int iRespCardPAN = 13;
        private const int iRespCardType = 14;
        private const int iRespHolderLen = 15;
        private const int iRespHolderName = 16;
        private const int iRespExpDate = 17;
        private const int iRespInv = 18;
        private const int iRespBatch = 19;
        private const int iRespAppCode = 20;
        private const int iRespRefNum = 21;
        private const int iRespTCLen = 22;
        private const int iRespTC = 23;
        private const int iRespOthDtlLen = 24;
        private const int iRespOthDtl = 25;
        private const int iRespCRC = 26;
        private const int iRespETX = 27;
        #endregion

        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lbTimer;
        private SYSALIN.Animation.CGAnimation cgaEDC;
        private System.Windows.Forms.Label lbMsg;
        private System.Windows.Forms.Button btnCancel;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// True when argument 16 ends in "1"; then the received text is dumped to fixed files on
        /// drive C at checks and on cancel.
        /// </summary>
        private bool bDebug;
        /// <summary>
        /// Milliseconds between frame checks, the first value of argument 15; it stays 0 if that
        /// argument is missing.
        /// </summary>
        private int iInnerTimeOut;
        /// <summary>
        /// Overall wait in milliseconds, the second value of argument 15, used for the reply timer
        /// and the displayed countdown.
        /// </summary>
        private int iTimeOut;

        /// <summary>
        /// Keeps the arguments in the static aAllParam; nothing is parsed until the form is shown.
        /// </summary>
        public ElectronicFundTransferForm(string[] args)
        {
            aAllParam = args;
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the labels, the animation control and the Cancel button, and hooks the Load,
        /// Shown, FormClosing and Click handlers that drive the request.
        /// </summary>
        private void InitializeComponent()
        {
            this.label2 = new System.Windows.Forms.Label();
            this.lbTimer = new System.Windows.Forms.Label();
            this.cgaEDC = new SYSALIN.Animation.CGAnimation();
            this.lbMsg = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(13, 88);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(113, 16);
            this.label2.TabIndex = 2;
            this.label2.Text = "Remaining Time :";
            // 
            // lbTimer
            // 
            this.lbTimer.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbTimer.Location = new System.Drawing.Point(123, 88);
            this.lbTimer.Name = "lbTimer";
            this.lbTimer.Size = new System.Drawing.Size(166, 16);
            this.lbTimer.TabIndex = 3;
            // 
            // cgaEDC
            // 
            this.cgaEDC.FileName = null;
            this.cgaEDC.Location = new System.Drawing.Point(12, 12);
            this.cgaEDC.Name = "cgaEDC";
            this.cgaEDC.Size = new System.Drawing.Size(149, 60);
            this.cgaEDC.TabIndex = 4;
            this.cgaEDC.TabStop = false;
            // 
            // lbMsg
            // 
            this.lbMsg.AutoSize = true;
            this.lbMsg.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbMsg.Location = new System.Drawing.Point(167, 40);
            this.lbMsg.Name = "lbMsg";
            this.lbMsg.Size = new System.Drawing.Size(86, 16);
            this.lbMsg.TabIndex = 5;
            this.lbMsg.Text = "Initialisation...";
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(295, 76);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // ElectronicFundTransferForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(382, 111);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.lbMsg);
            this.Controls.Add(this.cgaEDC);
            this.Controls.Add(this.lbTimer);
            this.Controls.Add(this.label2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ElectronicFundTransferForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Electronic Fund Transfer";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.fm_EDC_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.fm_EDC_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Sets the status line and pumps pending messages so the label repaints while the UI
        /// thread is busy in the wait loop or a timer handler.
        /// </summary>
        public void updateMsg(string cMsg)
        {
            lbMsg.Text = cMsg;
            Application.DoEvents();
        }
        /// <summary>
        /// Same as the other overload, then blocks the UI thread for iMsDelay ms so the text stays
        /// readable; with 1000 no message, tick or click is handled for one second.
        /// </summary>
        public void updateMsg(string cMsg, int iMsDelay)
        {
            lbMsg.Text = cMsg;
            Application.DoEvents();
            System.Threading.Thread.Sleep(iMsDelay);
        }

        /// <summary>
        /// Builds text from tokens iStart to iStop inclusive, passing each to utils.convertCHAR; a
        /// field of n characters is read with iStop = iStart + n - 1, which is why callers then
        /// advance by that offset plus one.
        /// </summary>
        private static string ConvertHexToChar(string[] sResult, int iStart, int iStop)
        {
            string c = "";
            for (int iloop = iStart; iloop <= iStop; iloop++)
            {
                c += tormetra.utils.convertCHAR(sResult[iloop]);
            }
            return (c);
        }
        private void Form1_Load(object sender, EventArgs e)
        {
            ControlHelper.InitCtrl();
            // The first command-line argument is the program path, so the animation file EDC_Res
            // is looked for beside the executable; without it the control keeps a null FileName.
            string filepath = System.IO.Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) + "\\EDC_Res";
            if (System.IO.File.Exists(filepath))
                cgaEDC.FileName = filepath;
        }
        private static void ConvertEcho()
        {
            // An echo reply counts as good only when token 7, where the other parsers read the
            // command, is "E1"; a shorter reply or any other value gives Err_General.
            string[] sSpliited = tormetra.utils.SplitString(cHexData, new char[] { ' ' });
            if (sSpliited.Length >= 8 && sSpliited[7] == "E1")
            {
                writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_Success).ToString());
            }
            else
            {
                writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_General).ToString());
            }
        }
        /// <summary>
        /// Parses a settlement reply into sResult at 15 slots per host, and writes a text report
        /// for up to four hosts, or only the first host's status token when that is not "00".
        /// </summary>
        private static void ConvertSettlement()
        {
            string[] sSpliited = tormetra.utils.SplitString(cHexData, new char[] { ' ' });
            // Slots 0 to 22 hold the header and first host, plus room for 98 further hosts of 15
            // slots each, 1493 entries in all.
            string[] sResult = new string[23 + 15 * 98];
            int iBatch = 0;
            // Token 2 is taken as the sequence; tokens 0 and 1 are not read.
            int iSPos = 2;
            int iM, iD, iHH, iMM, iSS;
            DateTime dt;
            try
            {
                sResult[0] = "-1";
                sResult[1] = "02";
                sResult[2] = sSpliited[iSPos++];
                sResult[3] = sSpliited[iSPos++] + sSpliited[iSPos++];
                sResult[4] = sSpliited[iSPos++] + sSpliited[iSPos++];
                sResult[5] = sSpliited[iSPos++];
                // Skips the two data-length tokens.
                iSPos += 2;
                sResult[6] = "00";
                sResult[7] = sSpliited[iSPos++];
                // The count token is read as decimal digits, so "03" gives three host blocks and
                // "00" writes Err_Settlement_Empty and stops.
                iBatch = int.Parse(sResult[7]);
                if (iBatch == 0) //No settlement
                {
                    writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_Settlement_Empty).ToString());
                    return;
                }
                // First host: a six-character host name, then its status token in slot 9, which
                // decides between report and bare status.
                sResult[8] = ConvertHexToChar(sSpliited, iSPos, iSPos + 5);
                iSPos = iSPos + 5 + 1;
                sResult[9] = sSpliited[iSPos++];
                // Terminal ID is eight characters and merchant ID fifteen, each advancing the
                // position by its length.
                sResult[10] = ConvertHexToChar(sSpliited, iSPos, iSPos + 7);
                iSPos = iSPos + 7 + 1;
                sResult[11] = ConvertHexToChar(sSpliited, iSPos, iSPos + 14);
                iSPos = iSPos + 14 + 1;
                // Month, day, hour, minute and second come one token each as decimal digits; the
                // reply carries no year, so the local clock's year is used.
                iM = int.Parse(sSpliited[iSPos++]);
                iD = int.Parse(sSpliited[iSPos++]);
                iHH = int.Parse(sSpliited[iSPos++]);
                iMM = int.Parse(sSpliited[iSPos++]);
                iSS = int.Parse(sSpliited[iSPos++]);
                dt = new DateTime(DateTime.Now.Year, iM, iD, iHH, iMM, iSS);
                // fr-FR formatting gives day/month/year with a 24-hour time.
                sResult[12] = dt.ToString(System.Globalization.CultureInfo.CreateSpecificCulture("fr-FR"));
                // Sales count from two tokens joined, so "00" "12" gives "0012", later parsed as
                // 12.
                sResult[13] = sSpliited[iSPos++] + sSpliited[iSPos++];
                string[] s6Bytes = new string[6];
                s6Bytes[0] = sSpliited[iSPos++];
                s6Bytes[1] = sSpliited[iSPos++];
                s6Bytes[2] = sSpliited[iSPos++];
                s6Bytes[3] = sSpliited[iSPos++];
                s6Bytes[4] = sSpliited[iSPos++];
                s6Bytes[5] = sSpliited[iSPos++];
                // Six tokens joined as decimal digits and read as cents: 00 00 00 01 23 45 gives
                // 12345, stored as 123.45.
                double amt = (double.Parse(s6Bytes[0] + s6Bytes[1] + s6Bytes[2] + s6Bytes[3] + s6Bytes[4] + s6Bytes[5])) / 100;
                sResult[14] = amt.ToString();
                // Refund count, two tokens, followed by the refund amount in the same six-token
                // form.
                sResult[15] = sSpliited[iSPos++] + sSpliited[iSPos++];

                s6Bytes[0] = sSpliited[iSPos++];
                s6Bytes[1] = sSpliited[iSPos++];
                s6Bytes[2] = sSpliited[iSPos++];
                s6Bytes[3] = sSpliited[iSPos++];
                s6Bytes[4] = sSpliited[iSPos++];
                s6Bytes[5] = sSpliited[iSPos++];
                amt = (double.Parse(s6Bytes[0] + s6Bytes[1] + s6Bytes[2] + s6Bytes[3] + s6Bytes[4] + s6Bytes[5])) / 100;
                sResult[16] = amt.ToString();
                // Two three-token fields; the second, slot 18, is the one shown as the batch
                // number.
                sResult[17] = sSpliited[iSPos++] + sSpliited[iSPos++] + sSpliited[iSPos++];
                sResult[18] = sSpliited[iSPos++] + sSpliited[iSPos++] + sSpliited[iSPos++];
                // A six-character field and a twelve-character field, each advancing the position
                // by its length.
                sResult[19] = ConvertHexToChar(sSpliited, iSPos, iSPos + 5); iSPos = iSPos + 5 + 1;
                sResult[20] = ConvertHexToChar(sSpliited, iSPos, iSPos + 11); iSPos = iSPos + 11 + 1;
                // Slots 21 and 22 are filled with "00" while two tokens are skipped, so each host
                // block ends aligned for the next.
                sResult[21] = "00";
                sResult[22] = "00";
                iSPos += 2;

                // Further hosts start at slot 23 in steps of 15 (23, 38, 53, ...), with room for
                // the 99 hosts that the packed count can give.
                if (iBatch > 1)
                {
                    // Host i (from 2) fills slots 23 + 15 * (i - 2) onward in the same order as
                    // the first host, so the second host's status lands in slot 24.
                    int j = 23;
                    for (int i = 2; i <= iBatch; i++)
                    {

                        sResult[j++] = ConvertHexToChar(sSpliited, iSPos, iSPos + 5); iSPos = iSPos + 5 + 1;
                        sResult[j++] = sSpliited[iSPos++];
                        sResult[j++] = ConvertHexToChar(sSpliited, iSPos, iSPos + 7); iSPos = iSPos + 7 + 1;
                        sResult[j++] = ConvertHexToChar(sSpliited, iSPos, iSPos + 14); iSPos = iSPos + 14 + 1;

                        iM = int.Parse(sSpliited[iSPos++]);
                        iD = int.Parse(sSpliited[iSPos++]);
                        iHH = int.Parse(sSpliited[iSPos++]);
                        iMM = int.Parse(sSpliited[iSPos++]);
                        iSS = int.Parse(sSpliited[iSPos++]);
                        dt = new DateTime(DateTime.Now.Year, iM, iD, iHH, iMM, iSS);
                        sResult[j++] = dt.ToString(System.Globalization.CultureInfo.CreateSpecificCulture("fr-FR"));

                        sResult[j++] = sSpliited[iSPos++] + sSpliited[iSPos++];

                        s6Bytes[0] = sSpliited[iSPos++];
                        s6Bytes[1] = sSpliited[iSPos++];
                        s6Bytes[2] = sSpliited[iSPos++];
                        s6Bytes[3] = sSpliited[iSPos++];
                        s6Bytes[4] = sSpliited[iSPos++];
                        s6Bytes[5] = sSpliited[iSPos++];
                        amt = (double.Parse(s6Bytes[0] + s6Bytes[1] + s6Bytes[2] + s6Bytes[3] + s6Bytes[4] + s6Bytes[5])) / 100;
                        sResult[j++] = amt.ToString();
                        sResult[j++] = sSpliited[iSPos++] + sSpliited[iSPos++];


                        s6Bytes[0] = sSpliited[iSPos++];
                        s6Bytes[1] = sSpliited[iSPos++];
                        s6Bytes[2] = sSpliited[iSPos++];
                        s6Bytes[3] = sSpliited[iSPos++];
                        s6Bytes[4] = sSpliited[iSPos++];
                        s6Bytes[5] = sSpliited[iSPos++];
                        amt = (double.Parse(s6Bytes[0] + s6Bytes[1] + s6Bytes[2] + s6Bytes[3] + s6Bytes[4] + s6Bytes[5])) / 100;
                        sResult[j++] = amt.ToString();

                        sResult[j++] = sSpliited[iSPos++] + sSpliited[iSPos++] + sSpliited[iSPos++];
                        sResult[j++] = sSpliited[iSPos++] + sSpliited[iSPos++] + sSpliited[iSPos++];

                        sResult[j++] = ConvertHexToChar(sSpliited, iSPos, iSPos + 5); iSPos = iSPos + 5 + 1;
                        sResult[j++] = ConvertHexToChar(sSpliited, iSPos, iSPos + 11); iSPos = iSPos + 11 + 1;
                        sResult[j++] = "00";
                        sResult[j++] = "00";
                        iSPos += 2;

                    }
                }
            }
            catch (Exception exc)
            {
                // A reply that ends early or holds an unreadable field is reported as too short.
                writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_IncorrectDataReceivedFormat).ToString());
                MessageBox.Show(exc.Message);
                return;
            }
            // Each host section lists date, merchant, terminal, batch and host name, then sales
            // and refund counts and totals in columns.
            string sDspMerchant = string.Empty;
            if (sResult[9] == "00")
            {
                // Fifteen spaces pad the COUNT and TOTAL headings over the number columns.
                string cStr15 = new string(' ', 15);
                sDspMerchant = sDspMerchant + "Date/Time   : " + sResult[12] + "\r\n";
                sDspMerchant = sDspMerchant + "MERCHANT ID : " + sResult[11] + "\r\n";
                sDspMerchant = sDspMerchant + "TERMINAL ID : " + sResult[10] + "\r\n";
                sDspMerchant = sDspMerchant + "BATCH NUM   : " + sResult[18] + "\r\n";
                sDspMerchant = sDspMerchant + "HOST        : " + sResult[8] + "\r\n\r\n";

                sDspMerchant = sDspMerchant + "GRAND TOTALS :\r\n";
                sDspMerchant = sDspMerchant + cStr15 + "COUNT" + cStr15 + "TOTAL\r\n";

                int iCnt;
                // Counts are padded so that, with the label, the count ends at column 18; SALES
                // gets 13 places and REFUNDS 11.
                iCnt = int.Parse(sResult[13]);
                // Amounts use a grouped two-decimal pattern with negatives in parentheses,
                // right-aligned to 15 characters, so 1234.5 shows as "1,234.50" and -5 as
                // "(5.00)".
                sDspMerchant = sDspMerchant + "SALES" + iCnt.ToString().PadLeft(13) + "     RM" + decimal.Parse(sResult[14]).ToString("#,0.00;(#,0.00)").PadLeft(15) + "\r\n";
                iCnt = int.Parse(sResult[15]);
                sDspMerchant = sDspMerchant + "REFUNDS" + iCnt.ToString().PadLeft(11) + "     RM" + decimal.Parse(sResult[16]).ToString("#,0.00;(#,0.00)").PadLeft(15) + "\r\n\r\n";

                #region display/output other merchant
                // The second host is shown only if it exists and its status slot 24 is "00"; its
                // fields sit 15 slots above the first host's, as date 27, merchant 26 and batch
                // 33.
                if (iBatch > 1 && sResult[24] == "00")
                {
                    sDspMerchant = sDspMerchant + new string('-', 40) + "\r\n\r\n";
                    sDspMerchant = sDspMerchant + "Date/Time   : " + sResult[27] + "\r\n";
                    sDspMerchant = sDspMerchant + "MERCHANT ID : " + sResult[26] + "\r\n";
                    sDspMerchant = sDspMerchant + "TERMINAL ID : " + sResult[25] + "\r\n";
                    sDspMerchant = sDspMerchant + "BATCH NUM   : " + sResult[33] + "\r\n";
                    sDspMerchant = sDspMerchant + "HOST        : " + sResult[23] + "\r\n\r\n";

                    sDspMerchant = sDspMerchant + "GRAND TOTALS :\r\n";
                    sDspMerchant = sDspMerchant + cStr15 + "COUNT" + cStr15 + "TOTAL\r\n";

                    iCnt = int.Parse(sResult[28]);
                    sDspMerchant = sDspMerchant + "SALES" + iCnt.ToString().PadLeft(13) + "     RM" + decimal.Parse(sResult[29]).ToString("#,0.00;(#,0.00)").PadLeft(15) + "\r\n";
                    iCnt = int.Parse(sResult[30]);
                    sDspMerchant = sDspMerchant + "REFUNDS" + iCnt.ToString().PadLeft(11) + "     RM" + decimal.Parse(sResult[31]).ToString("#,0.00;(#,0.00)").PadLeft(15) + "\r\n\r\n";

                    // The third host uses slots 38 to 52 with its status in slot 39, again only
                    // when that is "00".
                    if (iBatch > 2 && sResult[39] == "00")
                    {
                        sDspMerchant = sDspMerchant + new string('-', 40) + "\r\n\r\n";
                        sDspMerchant = sDspMerchant + "Date/Time   : " + sResult[42] + "\r\n";
                        sDspMerchant = sDspMerchant + "MERCHANT ID : " + sResult[41] + "\r\n";
                        sDspMerchant = sDspMerchant + "TERMINAL ID : " + sResult[40] + "\r\n";
                        sDspMerchant = sDspMerchant + "BATCH NUM   : " + sResult[48] + "\r\n";
                        sDspMerchant = sDspMerchant + "HOST        : " + sResult[38] + "\r\n\r\n";

                        sDspMerchant = sDspMerchant + "GRAND TOTALS :\r\n";
                        sDspMerchant = sDspMerchant + cStr15 + "COUNT" + cStr15 + "TOTAL\r\n";

                        iCnt = int.Parse(sResult[43]);
                        sDspMerchant = sDspMerchant + "SALES" + iCnt.ToString().PadLeft(13) + "     RM" + decimal.Parse(sResult[44]).ToString("#,0.00;(#,0.00)").PadLeft(15) + "\r\n";
                        iCnt = int.Parse(sResult[45]);
                        sDspMerchant = sDspMerchant + "REFUNDS" + iCnt.ToString().PadLeft(11) + "     RM" + decimal.Parse(sResult[46]).ToString("#,0.00;(#,0.00)").PadLeft(15) + "\r\n\r\n";
                    }

                    // The fourth host uses slots 53 to 67 with its status in slot 54; hosts after
                    // the fourth are parsed but not shown in the report.
                    if (iBatch > 3 && sResult[54] == "00")
                    {
                        sDspMerchant = sDspMerchant + new string('-', 40) + "\r\n\r\n";
                        sDspMerchant = sDspMerchant + "Date/Time   : " + sResult[57] + "\r\n";
                        sDspMerchant = sDspMerchant + "MERCHANT ID : " + sResult[56] + "\r\n";
                        sDspMerchant = sDspMerchant + "TERMINAL ID : " + sResult[55] + "\r\n";
                        sDspMerchant = sDspMerchant + "BATCH NUM   : " + sResult[63] + "\r\n";
                        sDspMerchant = sDspMerchant + "HOST        : " + sResult[53] + "\r\n\r\n";

                        sDspMerchant = sDspMerchant + "GRAND TOTALS :\r\n";
                        sDspMerchant = sDspMerchant + cStr15 + "COUNT" + cStr15 + "TOTAL\r\n";

                        iCnt = int.Parse(sResult[58]);
                        sDspMerchant = sDspMerchant + "SALES" + iCnt.ToString().PadLeft(13) + "     RM" + decimal.Parse(sResult[59]).ToString("#,0.00;(#,0.00)").PadLeft(15) + "\r\n";
                        iCnt = int.Parse(sResult[60]);
                        sDspMerchant = sDspMerchant + "REFUNDS" + iCnt.ToString().PadLeft(11) + "     RM" + decimal.Parse(sResult[61]).ToString("#,0.00;(#,0.00)").PadLeft(15) + "\r\n\r\n";
                    }
                }
                #endregion
                sDspMerchant = sDspMerchant + "Settlement Successful" + "\r\n";
                writeToFile(cOutputFile, sDspMerchant);
            }
            else
            {
                // A first-host status other than "00" is written as the whole output.
                writeToFile(cOutputFile, sResult[9]);
            }
        }

        /// <summary>
        /// Parses a sale, void or refund reply into the slots of aResult and writes them one per
        /// line, or writes just the status when it is not "00".
        /// </summary>
        private static void ConvertSaleVoidRefund()
        {
            string[] sSpliited = tormetra.utils.SplitString(cHexData, new char[] { ' ' });
            string sOut;
            // Fewer than eight tokens writes -5 followed by whatever aResult already holds, one
            // slot per line.
            if (sSpliited.Length < 8)
            {
                sOut = GetEnumValue(ErroCode.Err_IncorrectDataReceivedFormat).ToString();
                foreach (string s in aResult)
                {
                    sOut = sOut + s + "\r\n";
                }
                writeToFile(cOutputFile, sOut);
            }
            else
            {
                // Parsing starts at token 3 for the source ID; the sequence slot comes from cSeq,
                // not from the reply.
                int iPosIdx = 3;
                try
                {
                    aResult[iRespSTX] = "02";
                    aResult[iRespSeqNum] = cSeq;
                    aResult[iRespSourceID] = sSpliited[iPosIdx++] + sSpliited[iPosIdx++];
                    aResult[iRespDestinationID] = sSpliited[iPosIdx++] + sSpliited[iPosIdx++];
                    aResult[iRespCommandID] = sSpliited[iPosIdx++];
                    // Skips the two data-length tokens.
                    iPosIdx += 2;
                    aResult[iRespDataLen] = "00";
                    aResult[iRespStatusCode] = sSpliited[iPosIdx++];
                    // Slot 0 duplicates the status so it becomes the first output line; any status
                    // other than "00" is written alone and ends parsing.
                    aResult[0] = aResult[iRespStatusCode];
                    if (aResult[0] != "00")
                    {
                        writeToFile(cOutputFile, aResult[0]);
                        return;
                    }
                    // Terminal ID is eight characters and merchant ID fifteen, read through
                    // ConvertHexToChar.
                    aResult[iRespTerminalID] = ConvertHexToChar(sSpliited, iPosIdx, iPosIdx + 7); iPosIdx = iPosIdx + 7 + 1;
                    aResult[iRespMerchantID] = ConvertHexToChar(sSpliited, iPosIdx, iPosIdx + 14); iPosIdx = iPosIdx + 14 + 1;

                    int iM = int.Parse(sSpliited[iPosIdx++]);
                    int iD = int.Parse(sSpliited[iPosIdx++]);
                    int iHH = int.Parse(sSpliited[iPosIdx++]);
                    int iMM = int.Parse(sSpliited[iPosIdx++]);
                    int iSS = int.Parse(sSpliited[iPosIdx++]);
                    DateTime dt;
                    dt = new DateTime(DateTime.Now.Year, iM, iD, iHH, iMM, iSS);
                    // Written as day/month/year with 24-hour time, with the year taken from the
                    // local clock.
                    aResult[iRespTransDateTime] = dt.ToString("dd/MM/yyyy HH:mm:ss");

                    string[] s6Bytes = new string[6];
                    s6Bytes[0] = sSpliited[iPosIdx++];
                    s6Bytes[1] = sSpliited[iPosIdx++];
                    s6Bytes[2] = sSpliited[iPosIdx++];
                    s6Bytes[3] = sSpliited[iPosIdx++];
                    s6Bytes[4] = sSpliited[iPosIdx++];
                    s6Bytes[5] = sSpliited[iPosIdx++];
                    // Six tokens as decimal digits in cents: 00 00 00 00 10 00 gives 1000, stored
                    // as 10.
                    double amt = (double.Parse(s6Bytes[0] + s6Bytes[1] + s6Bytes[2] + s6Bytes[3] + s6Bytes[4] + s6Bytes[5])) / 100;
                    aResult[iRespTransAmt] = amt.ToString();

                    // PAN length is one token of decimal digits; up to seven, exactly seven tokens
                    // are read; above seven, one token per unit of length; every "E" is then
                    // removed from the joined text.
                    int iPanLen = int.Parse(sSpliited[iPosIdx++]);
                    aResult[iRespPANLen] = iPanLen.ToString();
                    if (iPanLen <= 7)
                    {
                        aResult[iRespCardPAN] = sSpliited[iPosIdx++] + sSpliited[iPosIdx++] + sSpliited[iPosIdx++] + sSpliited[iPosIdx++] + sSpliited[iPosIdx++] + sSpliited[iPosIdx++] + sSpliited[iPosIdx++];
                    }
                    else
                    {
                        string cPAN = "";
                        for (int i = 0; i < iPanLen; i++)
                        {
                            cPAN += sSpliited[iPosIdx++];
                        }
                        aResult[iRespCardPAN] = cPAN;
                    }
                    aResult[iRespCardPAN] = aResult[iRespCardPAN].Replace("E", "");
                    // Card type is stored as the raw token.
                    aResult[iRespCardType] = sSpliited[iPosIdx++];
                    int iHolderLen;
                    iHolderLen = int.Parse(sSpliited[iPosIdx++]);
                    aResult[iRespHolderLen] = iHolderLen.ToString();
                    // Holder name of iHolderLen characters; a length of zero reads nothing and
                    // leaves the name empty.
                    aResult[iRespHolderName] = ConvertHexToChar(sSpliited, iPosIdx, iPosIdx + iHolderLen - 1); iPosIdx += iHolderLen;
                    // The first token goes into cMMYY and the second into cCCYY; they are written
                    // second first, separated by a slash.
                    string cMMYY = sSpliited[iPosIdx++];
                    string cCCYY = sSpliited[iPosIdx++];
                    aResult[iRespExpDate] = cCCYY + "/" + cMMYY;
                    // Invoice and batch are three tokens each, joined without separators.
                    aResult[iRespInv] = sSpliited[iPosIdx++] + sSpliited[iPosIdx++] + sSpliited[iPosIdx++];
                    aResult[iRespBatch] = sSpliited[iPosIdx++] + sSpliited[iPosIdx++] + sSpliited[iPosIdx++];
                    // Approval code is six characters and reference number twelve.
                    aResult[iRespAppCode] = ConvertHexToChar(sSpliited, iPosIdx, iPosIdx + 5); iPosIdx = iPosIdx + 5 + 1;
                    aResult[iRespRefNum] = ConvertHexToChar(sSpliited, iPosIdx, iPosIdx + 11); iPosIdx = iPosIdx + 11 + 1;
                    // TC and other-detail bytes are appended as raw hex tokens, each count given
                    // by a preceding decimal token; a zero count leaves the slot null, which
                    // prints as an empty line.
                    int iTCLength = int.Parse(sSpliited[iPosIdx++]);
                    aResult[iRespTCLen] = iTCLength.ToString();
                    for (int i = iPosIdx; i < iPosIdx + iTCLength; i++)
                    {
                        aResult[iRespTC] += sSpliited[i];
                    }
                    iPosIdx += iTCLength;
                    int iOthDtlLength = int.Parse(sSpliited[iPosIdx++]);
                    aResult[iRespOthDtlLen] = iOthDtlLength.ToString();
                    for (int i = iPosIdx; i < iPosIdx + iOthDtlLength; i++)
                    {
                        aResult[iRespOthDtl] += sSpliited[i];
                    }
                    iPosIdx += iOthDtlLength;
                    //CRC and ETX no need to handle
                    aResult[iRespCRC] = "00";
                    aResult[iRespETX] = "00";

                    // Every slot, 0 to 27, is written followed by a line break, so the file always
                    // has 28 lines in slot order.
                    string sAll = string.Empty;
                    foreach (string s in aResult)
                    {
                        sAll = sAll + s + "\r\n";
                    }
                    writeToFile(cOutputFile, sAll);
                }
                catch (IndexOutOfRangeException)
                {
                    // A reply shorter than its own length fields ends here; -5 goes to the file
                    // while the message box shows a separate fixed text.
                    writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_IncorrectDataReceivedFormat).ToString());
                    MessageBox.Show("Error code : -50");
                }
                catch (Exception exc)
                {
                    // Any other failure, such as a token that is not decimal digits or an
                    // impossible date, also writes -5 and shows the exception text.
                    writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_IncorrectDataReceivedFormat).ToString());
                    MessageBox.Show(exc.Message);
                }
            }
        }

        private static void ConvertRawData()
        {
            // A1, A2 and B1 share one reply layout; A3 and E1 each have their own parser.
            switch (bCmdType)
            {
                case 0xA1:
                case 0xA2:
                case 0xB1:
                    ConvertSaleVoidRefund();
                    break;
                case 0xA3:
                    ConvertSettlement();
                    break;
                case 0xE1:
                    ConvertEcho();
                    break;
                default:
                    // Any other command byte only shows a message and writes nothing to the output
                    // file.
                    MessageBox.Show("Invalid Parameter !", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    break;
            }
        }
        /// <summary>
        /// Creates or overwrites the file and writes one line, so a later call replaces an earlier
        /// outcome.
        /// </summary>
        private static void writeToFile(string cFileName, string cValue)
        {
            // Open the file to write to, overwriting it if it already exists:
            using (System.IO.StreamWriter file = System.IO.File.CreateText(cFileName))
            {
                file.WriteLine(cValue);
            }
        }

        /// <summary>
        /// Two uppercase hex digits and a space per byte, so {0x02, 0xA1} gives "02 A1 ".
        /// </summary>
        private static string ByteArrayToHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);

            foreach (byte b in data)
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));

            return sb.ToString().ToUpper();
        }

        /// <summary>
        /// SerialPort raises this on a worker thread, not the UI thread; it reads all waiting
        /// bytes, adds to the totals and appends their tokens to cHexData for the timer handlers.
        /// </summary>
        private static void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            ControlHelper.InitCtrl();
            bytes = comport.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            iTotBytes += bytes;
            comport.Read(comBuffer, 0, bytes);
            cHexData += ByteArrayToHexString(comBuffer);
        }

        /// <summary>
        /// Writes the whole request, then starts the overall timer with iTimeOut and the one-second
        /// inner timer; no reply is read here.
        /// </summary>
        private bool SendData(byte[] bSendData)
        {
            try
            {
                comport.Write(bSendData, 0, bSendData.Length);
                receivedData.Interval = iTimeOut;  // timeout in milliseconds
                receivedData.Start();
                innerTimer.Start();
                return true;
            }
            catch (FormatException)
            {
                // Only a FormatException becomes false, which the caller reports as Err_CRC; other
                // exceptions from Write reach the caller.
                return false;
            }
        }
        /// <summary>
        /// Each character's code becomes two lowercase hex digits separated by spaces, so "AB"
        /// gives "41 42".
        /// </summary>
        public static string ConvertToHex(string asciiString)
        {
            string hex = "";
            foreach (char c in asciiString)
            {
                hex += String.Format("{0:x2} ", (uint)c);
            }
            return hex.Trim();
        }

        /// <summary>
        /// Builds the request from arguments 6 to 14 into a buffer sized for its fields plus ETX,
        /// runs the CRC routine and sends it; false means the CRC check or the send failed.
        /// </summary>
        private bool ExecuteProcess()
        {
            this.updateMsg("Initializing...");
            // Underscores in the holder name become spaces before its length is counted, so the
            // length byte matches the sent text.
            aAllParam[13] = aAllParam[13].Replace('_', ' ');//remove underscore
            // 28 bytes of fixed fields plus the PAN and name: a 16-digit PAN and a 10-character
            // name give 54 bytes.
            int iTotalBytes = 18 + aAllParam[12].Length + 1 + aAllParam[13].Length + 1 + 2 + 1 + 2 + 2 + 1;
            byte[] bSendReq = new byte[iTotalBytes];

            bSendReq[0] = STX;
            // Argument 6 is one hex byte, so "0A" gives 10; the text itself is kept in cSeq for
            // the parsed reply.
            bSendReq[1] = Convert.ToByte(aAllParam[6], 16);
            cSeq = aAllParam[6];
            // Arguments 7 and 8 must each give at least two bytes; only the first two of each are
            // used.
            byte[] sourceID = utils.HexStringToByteArray(aAllParam[7]);
            bSendReq[2] = sourceID[0];
            bSendReq[3] = sourceID[1];
            byte[] destinationID = utils.HexStringToByteArray(aAllParam[8]);
            bSendReq[4] = destinationID[0];
            bSendReq[5] = destinationID[1];
            byte[] cmdID = utils.HexStringToByteArray(aAllParam[9]);
            bSendReq[6] = cmdID[0];
            // Kept for ConvertRawData and the frame check once a reply arrives.
            bCmdType = bSendReq[6];

            // Data length is 16 bytes plus the PAN and name: with 16 and 10 characters it is 42.
            int iDataLen = 10
                        + aAllParam[12].Length
                        + aAllParam[13].Length + 1
                        + 2 + 1 + 2;

            // The length is written as decimal digits, two per byte: 42 formats as "00 42" and
            // becomes bytes 0x00 and 0x42.
            string sEDCDataLen = string.Format("{0:00 00}", iDataLen);
            string[] sLen = utils.SplitString(sEDCDataLen, new char[] { ' ' });
            bSendReq[7] = Convert.ToByte(sLen[0], 16); //Data Length 2 bytes
            bSendReq[8] = Convert.ToByte(sLen[1], 16); //Data Length 2 bytes
            // Amount in cents as twelve decimal digits in six bytes: 123.45 becomes 12345,
            // formatted "00 00 00 01 23 45".
            byte[] bTransAmt = utils.HexStringToByteArray(string.Format("{0:00 00 00 00 00 00}", double.Parse(aAllParam[10]) * 100));
            int j = 9;
            foreach (byte b in bTransAmt)
            {
                bSendReq[j] = b;
                j++;
            }
            // Invoice as six decimal digits in three bytes: 1234 gives "00 12 34".
            string sInv = string.Format("{0:00 00 00}", int.Parse(aAllParam[11]));
            string[] sInvArr = utils.SplitString(sInv, new char[] { ' ' });
            bSendReq[j] = Convert.ToByte(sInvArr[0], 16); j++;
            bSendReq[j] = Convert.ToByte(sInvArr[1], 16); j++;
            bSendReq[j] = Convert.ToByte(sInvArr[2], 16); j++;
            //Card PAN number length
            bSendReq[j] = Convert.ToByte(aAllParam[12].Length.ToString(), 16); j++;
            //Card PAN number
            byte[] cPanByte = utils.HexStringToByteArray(ConvertToHex(aAllParam[12]));
            // The byte before the PAN holds its length as decimal digits, so 16 becomes 0x16; each
            // PAN character then goes in as one byte.
            foreach (byte b in cPanByte)
            {
                bSendReq[j] = b;
                j++;
            }
            //Holder name length
            bSendReq[j] = Convert.ToByte(aAllParam[13].Length.ToString(), 16); j++;
            //Holder name
            byte[] cHolderByte = utils.HexStringToByteArray(ConvertToHex(aAllParam[13]));
            // The holder name follows the same pattern: a decimal-digit length byte, then one byte
            // per character.
            foreach (byte b in cHolderByte)
            {
                bSendReq[j] = b;
                j++;
            }
            //Card Type - byte
            string sCardType = string.Format("{0:00 00}", 0);
            // Two zero bytes, then the first byte of argument 14 as the card type.
            string[] sCrdTypeArr = utils.SplitString(sCardType, new char[] { ' ' });
            bSendReq[j] = Convert.ToByte(sCrdTypeArr[0], 16); j++;
            bSendReq[j] = Convert.ToByte(sCrdTypeArr[1], 16); j++;
            byte[] cardType = utils.HexStringToByteArray(aAllParam[14]);
            bSendReq[j] = cardType[0]; j++;
            // Two more zero bytes end the data; j now points just past them, leaving three bytes,
            // of which only the last is written here.
            string sTrailer = string.Format("{0:00 00}", 0);
            string[] sTrailerArr = utils.SplitString(sTrailer, new char[] { ' ' });
            bSendReq[j] = Convert.ToByte(sTrailerArr[0], 16); j++;
            bSendReq[j] = Convert.ToByte(sTrailerArr[1], 16); j++;

            //Checksum Length
            int iLen = j;
            //start idx to cal checksum  
            int iStartIdx = 1;
            // The CRC routine gets the buffer from index 1 up to j, leaving STX out; a nonzero
            // result stops the send.
            int iCheckSum = utils.iCTRL_CalcCRC(ref bSendReq, iStartIdx, iLen);
            //End request
            bSendReq[bSendReq.Length - 1] = ETX;
            if (iCheckSum == 0)
            {
                return SendData(bSendReq);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Stops both timers so no further tick can parse the reply or write a second outcome.
        /// </summary>
        private void closeTimer()
        {
            innerTimer.Stop();
            innerTimer.Enabled = false;
            receivedData.Stop();
            receivedData.Enabled = false;
        }
        string cTempStr;
        /// <summary>
        /// Every second, counts down and, each time the inner countdown runs out, checks whether
        /// cHexData holds a complete reply; if so, it parses it and closes the form.
        /// </summary>
        private void innerTimerOut_Tick(object sender, EventArgs e)
        {
            // Both countdowns drop by the 1000 ms tick interval; with an inner timeout of 3000 a
            // frame check runs on every third tick.
            countCounter.Counter -= 1000;
            countCounter.InnerCountDownCounter -= 1000;
            if (countCounter.InnerCountDownCounter <= 0)
            {
                if (bDebug)
                {
                    cTempStr = "Inner Counter :" + countCounter.InnerCountDownCounter.ToString() + "\r\nbytes :" + bytes.ToString() + "\r\n" + cHexData;
                    writeToFile(@"c:\e1.txt", cTempStr);
                }
                // The inner countdown restarts before the check, so a failed check is simply
                // retried after another interval.
                countCounter.InnerCountDownCounter = iInnerTimeOut;
                bool bTmpResult = false;
                // A lone "06" does not count as a reply; otherwise text ending in the "03" token
                // is taken as complete.
                if (cHexData != string.Empty && cHexData.Trim() != "06")
                {
                    bTmpResult = cHexData.Trim().EndsWith("03");
                    // For commands below 0xE1, text longer than ten tokens that does not end in
                    // "03" is checked by its length field instead.
                    if (!bTmpResult && bCmdType < 0xE1 && ControlHelper.isBelow1() && cHexData.Length > 30)
                    {
                        // When the last DataReceived read returned zero bytes, the total is copied
                        // into bytes for the debug trace.
                        if (bytes == 0 && iTotBytes != 0)
                        {
                            bytes = iTotBytes;
                        }
                        string[] sSpliited = tormetra.utils.SplitString(cHexData, new char[] { ' ' });
                        // Tokens 8 and 9 are the data length as decimal digits; with "00" "45" the
                        // length is 45, and ETX must be token 57, so at least 58 tokens are
                        // needed.
                        int iDataLen = int.Parse(sSpliited[8] + sSpliited[9]);
                        //check if length has >= all fields and last one has value 03 (ETX)
                        if (sSpliited.Length >= 9 + iDataLen + 3 + 1 && sSpliited[9 + iDataLen + 3] == "03")
                        {
                            bTmpResult = true;
                        }
                        if (bDebug)
                        {
                            cTempStr = "bytes :" + bytes.ToString() + "\r\n" + cHexData;
                            writeToFile(@"c:\e4.txt", cTempStr);
                        }
                    }
                }
                // Needs both some counted bytes and a complete frame; otherwise waiting goes on
                // until the next check or the overall timer.
                if (iTotBytes != 0 && bTmpResult)
                {
                    try
                    {
                        if (bDebug)
                        {
                            cTempStr = "bytes :" + bytes.ToString() + "\r\nTotBytes :" + iTotBytes.ToString() + "\r\n" + cHexData;
                            writeToFile(@"c:\e2.txt", cTempStr);
                        }
                        closeTimer();
                        // Timers are stopped before parsing, so the overall timer cannot also fire
                        // and overwrite this result.
                        ConvertRawData();
                        updateMsg(cMsg_Received_Successfully, 1000);
                        bExit = true;
                    }
                    finally
                    {
                        updateMsg(cMsg_Disconnecting, 1000);
                        comport.Close();
                    }
                    // bExit is already set, so fm_EDC_FormClosing lets this close through.
                    Close();
                }
            }
            // Refreshes the displayed countdown on every tick, check or not.
            updateTimer();
        }
        /// <summary>
        /// Overall timeout: runs once, because closeTimer stops both timers before anything else.
        /// </summary>
        private void timerOut_Tick(object sender, EventArgs e)
        {
            ControlHelper.InitCtrl();
            closeTimer();
            try
            {
                // Zero or one byte in all counts as no reply and reports Err_System_Time_Out.
                // Anything longer is parsed as received. The wait loop in fm_EDC_Shown closes the
                // form.
                if (iTotBytes <= 1)
                {
                    writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_System_Time_Out).ToString());
                }
                else
                {
                    closeTimer();
                    ConvertRawData();
                    updateMsg(cMsg_Received_Successfully, 1000);
                }
                bExit = true;
            }
            finally
            {
                updateMsg(cMsg_Disconnecting, 1000);
                comport.Close();
            }
        }
        /// <summary>
        /// Shows whole seconds left; 14500 ms shows "14 seconds".
        /// </summary>
        private void updateTimer()
        {
            lbTimer.Text = string.Format("{0} seconds", countCounter.Counter / 1000);
            Application.DoEvents();
        }
        /// <summary>
        /// Reads the arguments, opens the port, sends the request and then waits in a
        /// message-pumping loop until a timer, an error or Cancel sets bExit.
        /// </summary>
        private void fm_EDC_Shown(object sender, EventArgs e)
        {
            ControlHelper.InitCtrl();
            cOutputFile = aAllParam[0];
            innerTimer.Interval = 1000;
            // Argument 15 is "inner,total" in milliseconds, so "3000,60000" checks every 3 s and
            // gives up after 60 s.
            if (aAllParam.Length >= 16)
            {
                string[] s = utils.SplitString(aAllParam[15], new char[] { ',' });
                iInnerTimeOut = int.Parse(s[0]);
                iTimeOut = int.Parse(s[1]);
            }
            countCounter.InnerCountDownCounter = iInnerTimeOut;
            // Fewer than 16 arguments writes Err_Parameter and closes before any port or timer is
            // touched.
            if (aAllParam.Length < 16)
            {
                updateMsg("Invalid Parameter", 2000);
                writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_Parameter).ToString());
                bExit = true;
                Close();
            }
            else
            {
                // Argument 16 is optional; it turns on the debug dumps only when it ends in "1".
                bDebug = aAllParam.Length > 16 && aAllParam[16].EndsWith("1");
                // Handlers are attached before the port opens, so no incoming byte is missed.
                comport.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
                receivedData.Tick += new EventHandler(timerOut_Tick);
                innerTimer.Tick += new EventHandler(innerTimerOut_Tick);
                countCounter.Counter = iTimeOut;

                updateTimer();

                string cTitle = "Electronic Fund Transfer ";
                // Argument 9 only sets the window title here; the command byte itself is taken in
                // ExecuteProcess.
                switch (aAllParam[9])
                {
                    case "A1": //Sale
                        cTitle += "[ Sale ]";
                        break;
                    case "A2": //Void
                        cTitle += string.Format("[ Void Inv : {0} ]", aAllParam[11]);
                        break;
                    case "A3": //Settlement
                        cTitle += "[ Settlement ]";
                        break;
                    case "E1": //Echo
                        cTitle += "[ Echo ]";
                        break;
                    case "B1": //Refund
                        cTitle += "[ Refund ]";
                        break;
                }
                this.Text = cTitle;

                //Open Port
                updateMsg("Opening Port...");
                // A port that is already open is closed and not reopened, so the check below then
                // writes Err_Comport.
                if (comport.IsOpen)
                    comport.Close();
                else
                {
                    comport.BaudRate = int.Parse(aAllParam[1]);
                    comport.DataBits = int.Parse(aAllParam[2]);
                    // Stop bits and parity are given as enum names, such as "One" and "None".
                    comport.StopBits = (StopBits)Enum.Parse(typeof(StopBits), aAllParam[3]);
                    comport.Parity = (Parity)Enum.Parse(typeof(Parity), aAllParam[4]);
                    comport.PortName = aAllParam[5];
                    try
                    {
                        comport.Open();
                    }
                    catch (Exception)
                    {
                        writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_Comport).ToString());
                        bExit = true;
                        Close();
                    }
                }
                if (comport.IsOpen)
                {
                    // A false result from building or sending writes Err_CRC and sets bExit, so
                    // the wait loop is skipped.
                    if (!ExecuteProcess()) //Prepare and send request data
                    {
                        writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_CRC).ToString());
                        bExit = true;
                    }
                }
                else
                {
                    writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_Comport).ToString());
                }
                // Busy-waits on the UI thread, pumping messages so timer ticks and the Cancel
                // click run inside this loop; it ends only when one of them sets bExit.
                while (!bExit)
                {
                    ControlHelper.InitCtrl();
                    updateMsg("Waiting for response...");
                    Application.DoEvents();
                }
                if (bExit)
                    Close();
            }
        }

        private void fm_EDC_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The window and the port stay open until an outcome has set bExit, so a reply can
            // still arrive after a refused close.
            if (bExit)
                comport.Close();
            e.Cancel = !bExit;
        }

        /// <summary>
        /// Cancels the wait with Err_User_Cancel unless received data has begun with the "06"
        /// token, in which case the request is left to finish.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (bDebug)
            {
                cTempStr = "bytes :" + bytes.ToString() + "\r\n" + cHexData;
                writeToFile(@"c:\e3.txt", cTempStr);
            }
            // Cancel is allowed when nothing has arrived, or when what arrived does not start with
            // "06"; once the data starts with "06", the click only shows a warning and the wait
            // continues.
            if ((cHexData == string.Empty && bytes == 0) || (cHexData != string.Empty && !(cHexData.StartsWith("06"))))
            {
                writeToFile(cOutputFile, GetEnumValue(ErroCode.Err_User_Cancel).ToString());
                bExit = true;
                closeTimer();
                this.Close();
            }
            else
            {
                MessageBox.Show("Processing please wait...", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
