/*
 * Static helpers that convert between text, hex-digit strings, bytes and decimal, plus a
 * table-driven CRC-16 and a runner for external programs. The CRC path shares two static fields:
 * init_crc16_tab fills crc_table and sets crc_tab16_init, update_crc_16 folds one byte into a
 * running value using that table, and iCTRL_CalcCRC drives both over a slice of a buffer and
 * writes the two checksum bytes back into it. HexToChar and CharToHex walk their input one unit at
 * a time and hand each unit to the lookup pair convertCHAR and convertHEX. CommandObject carries
 * the process settings that the instance method ExecuteCommand needs.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.VisualBasic;


namespace tormetra
{
	/// <summary>
	/// Miscellaneous helper code
	/// </summary>
	public class utils
	{
		/// <summary>
		/// Strips every space and then parses each following pair of characters as one base-16
		/// byte, so "4F 4B" gives { 0x4F, 0x4B }. After the spaces are removed, an odd number of
		/// characters makes the last Substring(i, 2) throw, and a non-hex pair makes Convert.ToByte
		/// throw.
		/// </summary>
		public static byte[] HexStringToByteArray(String s) {
			s = s.Replace(" ", "");
	        byte[] buffer = new byte[s.Length / 2];
	        for (int i = 0; i < s.Length; i += 2)
	            buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
	        return buffer;
		}

		/// <summary>
		/// Gives each character as lowercase two-digit hex followed by a space, and trims the final
		/// space, so "OK" becomes "4f 4b". An empty input returns "".
		/// </summary>
		public static String ConvertToHex(string asciiString)
		{
			string hex = "";
			
		  	foreach (char c in asciiString)
		  	{
				// Codes above 0xFF print more than two digits.
				hex += String.Format("{0:x2} ", (uint)c);
		  	}
		  	
			return hex.Trim();
		}
		
		
		/// <summary>
		/// Mask XORed into the value whenever the bit shifted out on the right is 1. The table
		/// build and the per-byte update both shift right, consuming the low bit first.
		/// </summary>
		private const ushort P_16 = 0xA001;            
		/// <summary>
		/// Lets update_crc_16 build the table lazily on first use. Once set, it is never cleared.
		/// </summary>
		private static bool crc_tab16_init = false;   
		/// <summary>
		/// One entry for each possible byte value. Each entry is the CRC of that single byte when
		/// starting from zero.
		/// </summary>
		private static int[] crc_table = new int[256];
		
		
		/// <summary>
		/// Runs eight shift-and-conditional-XOR rounds per byte value. For i = 1, the low bit is 1
		/// on every round: 0xA001, then 0xF001, 0xD801, 0xCC01, 0xC601, 0xC301, 0xC181, and finally
		/// 0xC0C1, which is stored in crc_table[1]. Calling it again rebuilds the same table.
		/// </summary>
		public static void init_crc16_tab()
		{
			int i, j;
        	int crc, c;
	        
	        for (i = 0; i < 256; i++)
	        
	        {              
	                crc = 0;
	                c = i;
	                
	                for (j = 0; j < 8; j++)
	                {
										                    
	                        // Tests the low bit of the running value XORed with the remaining data
	                        // bits. This bit decides whether the mask is applied.
	                        if (((crc ^ c ) & 0x0001)==1) 
	                        	crc = (crc>>1)^P_16;
	                        
	                        else
	                        	crc = crc>>1;
	                        		// Despite the indentation, this line is outside the if/else,
	                        		// so the data bits move one place right on every round.
	                        		c = c >> 1; 
	                }                
	                
	                crc_table[i] = crc;
	        }
	        
	        crc_tab16_init = true;  
		}
		
		
		/// <summary>
		/// Does one table lookup per byte: the low 8 bits of (crc XOR byte) choose an entry, which
		/// is XORed with the value shifted right by 8. Starting from 0 with byte 0x01, this gives
		/// tmp = 1, looks up 0xC0C1, and returns 0xC0C1. A start value under 0x10000 keeps every
		/// result under 0x10000.
		/// </summary>
		public static int update_crc_16(int crc_accum, byte c)
		{
			int short_c;
	        int tmp, a;
	                
	        short_c = 0x00ff & c;                
	        
	        if (! crc_tab16_init) 
	        	init_crc16_tab(); 
	         
	        tmp = crc_accum ^ short_c;
            a = crc_table[tmp & 0xff];
            crc_accum = ((crc_accum >> 8) ^ a);                                      
	        
	        return crc_accum;
		}

		/// <summary>
		/// Checksums cData[iStartPos .. iCRCPos - 1], starting from 0, and stores the result in
		/// place. The high byte goes to cData[iCRCPos] and the low byte to cData[iCRCPos + 1], so
		/// the array needs at least iCRCPos + 2 elements. For the single byte 0x01 with iStartPos 0
		/// and iCRCPos 1, the result is 0xC0C1, so cData[1] = 0xC0 and cData[2] = 0xC1. The return
		/// value is always 0.
		/// </summary>
		public static int iCTRL_CalcCRC(ref byte[] cData, int iStartPos, int iCRCPos)
		{                
	        int crc_full = 0;
	       
	        // If iCRCPos is less than iStartPos, the size is negative and the allocation throws.
	        // If they are equal, the range is empty, the CRC stays 0, and two zero bytes are
	        // written.
	        byte[] bData = new byte[iCRCPos - iStartPos] ;
	        
			int j = 0;
			for (int i = iStartPos; i < iCRCPos; i++) {
				bData[j] = cData[i];
				j++;
			}
 
	        int cDataLength = bData.Length;            
	        int crc_accum = 0;        
	 
	        // Rebuilds the shared table on every call, regardless of crc_tab16_init.
	        init_crc16_tab();
	        
	        for (crc_full = 0; crc_full < cDataLength; crc_full++)
	        {
	        	crc_accum = update_crc_16(crc_accum, bData[crc_full]);                             		                        	
	        }
	        
	        // Moves the index forward for the low byte and then back for the high byte, so the
	        // high byte ends up at the lower address.
	        iCRCPos++;
	        cData[iCRCPos] = (byte)((crc_accum & 0xff));
	        iCRCPos--;
	        cData[iCRCPos] = (byte)(crc_accum >> 8);
	        
	        return 0;
		}
		
		/// <summary>
		/// Maps one code written with uppercase hex digits, from "20" to "7E", to a single
		/// printable character. Any input not matched below, including lowercase digits such as
		/// "2a" and codes outside that range, returns the empty string. Because the checks are
		/// separate ifs with distinct keys, at most one of them can match.
		/// </summary>
		public static string convertCHAR(string temporaryCHAR)
		{
			string tempReturn="";
			
			// --------------------------------------------------
			if (temporaryCHAR == "20") {
				tempReturn =" ";
			}
			
			if (temporaryCHAR == "21") {
				tempReturn ="!";
			}
			
			if (temporaryCHAR == "23") {
				tempReturn ="#";
			}
			
			if (temporaryCHAR == "24") {
				tempReturn ="$";
			}
			
			if (temporaryCHAR == "25") {
				tempReturn ="%";
			}
			
			if (temporaryCHAR == "26") {
				tempReturn ="&";
			}
			
			if (temporaryCHAR == "27") {
				tempReturn ="'";
			}
			
			if (temporaryCHAR == "28") {
				tempReturn ="(";
			}
			
			if (temporaryCHAR == "29") {
				tempReturn =")";
			}
			
			if (temporaryCHAR == "2A") {
				tempReturn ="*";
			}
			
			if (temporaryCHAR == "2B") {
				tempReturn ="+";
			}
			
			if (temporaryCHAR == "2C") {
				tempReturn =",";
			}
			
			if (temporaryCHAR == "2D") {
				tempReturn ="-";
			}
			
			if (temporaryCHAR == "2E") {
				tempReturn =".";
			}
			
			if (temporaryCHAR == "2F") {
				tempReturn ="/";
			}
			
			if (temporaryCHAR == "30") {
				tempReturn ="0";
			}
			
			if (temporaryCHAR == "31") {
				tempReturn ="1";
			}
			
			if (temporaryCHAR == "32") {
				tempReturn ="2";
			}
			
			if (temporaryCHAR == "33") {
				tempReturn ="3";
			}
			
			if (temporaryCHAR == "34") {
				tempReturn ="4";
			}
			
			if (temporaryCHAR == "35") {
				tempReturn ="5";
			}
			
			if (temporaryCHAR == "36") {
				tempReturn ="6";
			}
			
			if (temporaryCHAR == "37") {
				tempReturn ="7";
			}
			
			if (temporaryCHAR == "38") {
				tempReturn ="8";
			}
			
			if (temporaryCHAR == "39") {
				tempReturn ="9";
			}
			
			if (temporaryCHAR == "3A") {
				tempReturn =":";
			}
			
			if (temporaryCHAR == "3B") {
				tempReturn =";";
			}
			
			if (temporaryCHAR == "3C") {
				tempReturn ="<";
			}
			
			if (temporaryCHAR == "3D") {
				tempReturn ="=";
			}
			
			if (temporaryCHAR == "3E") {
				tempReturn =">";
			}
			
			if (temporaryCHAR == "3F") {
				tempReturn ="?";
			}
			
			if (temporaryCHAR == "40") {
				tempReturn ="@";
			}
			
			if (temporaryCHAR == "41") {
				tempReturn ="A";
			}
			
			if (temporaryCHAR == "42") {
				tempReturn ="B";
			}
			
			if (temporaryCHAR == "43") {
				tempReturn ="C";
			}
			
			if (temporaryCHAR == "44") {
				tempReturn ="D";
			}
			
			if (temporaryCHAR == "45") {
				tempReturn ="E";
			}
			
			if (temporaryCHAR == "46") {
				tempReturn ="F";
			}
			
			if (temporaryCHAR == "47") {
				tempReturn ="G";
			}
			
			if (temporaryCHAR == "48") {
				tempReturn ="H";
			}
			
			if (temporaryCHAR == "49") {
				tempReturn ="I";
			}
			
			if (temporaryCHAR == "4A") {
				tempReturn ="J";
			}
			
			if (temporaryCHAR == "4B") {
				tempReturn ="K";
			}
			
			if (temporaryCHAR == "4C") {
				tempReturn ="L";
			}
			
			if (temporaryCHAR == "4D") {
				tempReturn ="M";
			}
			
			if (temporaryCHAR == "4E") {
				tempReturn ="N";
			}
			
			if (temporaryCHAR == "4F") {
				tempReturn ="O";
			}
			
			if (temporaryCHAR == "50") {
				tempReturn ="P";
			}
			
			if (temporaryCHAR == "51") {
				tempReturn ="Q";
			}
			
			if (temporaryCHAR == "52") {
				tempReturn ="R";
			}
			
			if (temporaryCHAR == "53") {
				tempReturn ="S";
			}
			
			if (temporaryCHAR == "54") {
				tempReturn ="T";
			}
			
			if (temporaryCHAR == "55") {
				tempReturn ="U";
			}
			
			if (temporaryCHAR == "56") {
				tempReturn ="V";
			}
			
			if (temporaryCHAR == "57") {
				tempReturn ="W";
			}
			
			if (temporaryCHAR == "58") {
				tempReturn ="X";
			}
			
			if (temporaryCHAR == "59") {
				tempReturn ="Y";
			}
			
			if (temporaryCHAR == "5A") {
				tempReturn ="Z";
			}
			
			if (temporaryCHAR == "5B") {
				tempReturn ="[";
			}
			
			if (temporaryCHAR == "5C") {
				tempReturn ="\\";
			}
			
			if (temporaryCHAR == "5D") {
				tempReturn ="]";
			}
			
			if (temporaryCHAR == "5E") {
				tempReturn ="^";
			}
			
			if (temporaryCHAR == "5F") {
				tempReturn ="_";
			}
			
			if (temporaryCHAR == "60") {
				tempReturn ="`";
			}
			
			if (temporaryCHAR == "61") {
				tempReturn ="a";
			}
			
			if (temporaryCHAR == "62") {
				tempReturn ="b";
			}
			
			if (temporaryCHAR == "63") {
				tempReturn ="c";
			}
			
			if (temporaryCHAR == "64") {
				tempReturn ="d";
			}
			
			if (temporaryCHAR == "65") {
				tempReturn ="e";
			}
			
			if (temporaryCHAR == "66") {
				tempReturn ="f";
			}
			
			if (temporaryCHAR == "67") {
				tempReturn ="g";
			}
			
			if (temporaryCHAR == "68") {
				tempReturn ="h";
			}
			
			if (temporaryCHAR == "69") {
				tempReturn ="i";
			}
			
			if (temporaryCHAR == "6A") {
				tempReturn ="j";
			}
			
			if (temporaryCHAR == "6B") {
				tempReturn ="k";
			}
			
			if (temporaryCHAR == "6C") {
				tempReturn ="l";
			}
			
			if (temporaryCHAR == "6D") {
				tempReturn ="m";
			}
			
			if (temporaryCHAR == "6E") {
				tempReturn ="n";
			}
			
			if (temporaryCHAR == "6F") {
				tempReturn ="o";
			}
			
			if (temporaryCHAR == "70") {
				tempReturn ="p";
			}
			
			if (temporaryCHAR == "71") {
				tempReturn ="q";
			}
			
			if (temporaryCHAR == "72") {
				tempReturn ="r";
			}
			
			if (temporaryCHAR == "73") {
				tempReturn ="s";
			}
			
			if (temporaryCHAR == "74") {
				tempReturn ="t";
			}
			
			if (temporaryCHAR == "75") {
				tempReturn ="u";
			}
			
			if (temporaryCHAR == "76") {
				tempReturn ="v";
			}
			
			if (temporaryCHAR == "77") {
				tempReturn ="w";
			}
			
			if (temporaryCHAR == "78") {
				tempReturn ="x";
			}
			
			if (temporaryCHAR == "79") {
				tempReturn ="y";
			}
			
			if (temporaryCHAR == "7A") {
				tempReturn ="z";
			}
			
			if (temporaryCHAR == "7B") {
				tempReturn ="{";
			}
			
			if (temporaryCHAR == "7C") {
				tempReturn ="|";
			}
			
			if (temporaryCHAR == "7D") {
				tempReturn ="}";
			}
			
			if (temporaryCHAR == "7E") {
				tempReturn ="~";
			}
			
			
			
			return tempReturn;	
		}

		/// <summary>
		/// Always reads exactly 16 pairs, which is 32 hex digits, no matter how long cHex is. Input
		/// shorter than 32 characters makes Substring throw, and anything after the 32nd character
		/// is ignored. Pairs that convertCHAR does not recognise add nothing, so the result can be
		/// shorter than 16 characters.
		/// </summary>
		public static string HexToChar(string cHex)
		{
			string  temporaryCHAR="";
			string  tempReturn="";
			
			string tempHex = cHex;
			
			int i = 0x0;
			
			// i counts hex digits consumed: it goes up by 2 per pass and stops at 0x20, which is
			// 32 digits.
			while (!(i == 0x20)) {
				// Each pass reads the front two digits and then removes them from tempHex.
				temporaryCHAR = tempHex.Substring(0, 2);
				tempHex = tempHex.Substring(2);
				
				// Assigning and appending give the same text here, because the first pass starts
				// from "".
				if (tempReturn=="") {
					tempReturn = convertCHAR(temporaryCHAR);
				}
				
				else{
					tempReturn += convertCHAR(temporaryCHAR);
				}
				
				i += 0x2;
			}
			return tempReturn;
		}

		
		/// <summary>
		/// Walks the digits from the rightmost one, multiplying the place value by 16 each step.
		/// For "1F", 'F' adds 15 × 1, the place value becomes 16, and '1' adds 16, giving "31".
		/// Characters other than 0-9 and A-F (in either case) add nothing but still shift the place
		/// value. An empty string returns "0".
		/// </summary>
		public static string HexToDec(string cHex)
		{
	        double temporaryDEC = 0;
	        // cnt is a double, as a digit of 8 or more times 16^7 already passes int's range.
	        double cnt = 1;
			
			for (int ii = cHex.Length; ii >= 1; ii--) {
				switch (cHex.Substring(ii - 1, 1).ToUpper()) {
					case "0":
						temporaryDEC += 0;
						break;
					case "1":
						temporaryDEC += (1 * cnt);
						break;
					case "2":
						temporaryDEC += (2 * cnt);
						break;
					case "3":
						temporaryDEC += (3 * cnt);
						break;
					case "4":
						temporaryDEC += (4 * cnt);
						break;
					case "5":
						temporaryDEC += (5 * cnt);
						break;
					case "6":
						temporaryDEC += (6 * cnt);
						break;
					case "7":
						temporaryDEC += (7 * cnt);
						break;
					case "8":
						temporaryDEC += (8 * cnt);
						break;
					case "9":
						temporaryDEC += (9 * cnt);
						break;
					case "A":
						temporaryDEC += (10 * cnt);
						break;
					case "B":
						temporaryDEC += (11 * cnt);
						break;
					case "C":
						temporaryDEC += (12 * cnt);
						break;
					case "D":
						temporaryDEC += (13 * cnt);
						break;
					case "E":
						temporaryDEC += (14 * cnt);
						break;
					case "F":
						temporaryDEC += (15 * cnt);
						break;
        		}
        		cnt *= 16;
        	}
			
			// The Visual Basic Str function puts a leading space before non-negative numbers in
			// place of a sign, and Trim removes it.
			return (Conversion.Str(temporaryDEC)).Trim();
		}
		
		/// <summary>
		/// The reverse of convertCHAR: one printable character in, two uppercase hex digits out.
		/// Both "" and " " give "20". Any other string, including multi-character strings and
		/// characters outside the table, gives "".
		/// </summary>
		public static string convertHEX(string temporaryHex)
		{
			string tempReturn="";
			
			// --------------------------------------------------
			if (temporaryHex == "") {
				tempReturn="20";
			}
			
			if (temporaryHex == " ") {
				tempReturn="20";
			}
			
			if (temporaryHex == "!") {
				tempReturn="21";
			}
			
			if (temporaryHex == "#") {
				tempReturn="23";
			}
			
			if (temporaryHex == "$") {
				tempReturn="24";
			}
			
			if (temporaryHex == "%") {
				tempReturn="25";
			}
			
			if (temporaryHex == "&") {
				tempReturn="26";
			}
			
			if (temporaryHex == "'") {
				tempReturn="27";
			}
			
			if (temporaryHex == "(") {
				tempReturn="28";
			}
			
			if (temporaryHex == ")") {
				tempReturn="29";
			}
			
			if (temporaryHex == "*") {
				tempReturn="2A";
			}
			
			if (temporaryHex == "+") {
				tempReturn="2B";
			}
			
			if (temporaryHex == ",") {
				tempReturn="2C";
			}
			
			if (temporaryHex == "-") {
				tempReturn="2D";
			}
			
			if (temporaryHex == ".") {
				tempReturn="2E";
			}
			
			if (temporaryHex == "/") {
				tempReturn="2F";
			}
			
			if (temporaryHex == "0") {
				tempReturn="30";
			}
			
			if (temporaryHex == "1") {
				tempReturn="31";
			}
			
			if (temporaryHex == "2") {
				tempReturn="32";
			}
			
			if (temporaryHex == "3") {
				tempReturn="33";
			}
			
			if (temporaryHex == "4") {
				tempReturn="34";
			}
			
			if (temporaryHex == "5") {
				tempReturn="35";
			}
			
			if (temporaryHex == "6") {
				tempReturn="36";
			}
			
			if (temporaryHex == "7") {
				tempReturn="37";
			}
			
			if (temporaryHex == "8") {
				tempReturn="38";
			}
			
			if (temporaryHex == "9") {
				tempReturn="39";
			}
			
			if (temporaryHex == ":") {
				tempReturn="3A";
			}
			
			if (temporaryHex == ";") {
				tempReturn="3B";
			}
			
			if (temporaryHex == "<") {
				tempReturn="3C";
			}
			
			if (temporaryHex == "=") {
				tempReturn="3D";
			}
			
			if (temporaryHex == ">") {
				tempReturn="3E";
			}
			
			if (temporaryHex == "?") {
				tempReturn="3F";
			}
			
			if (temporaryHex == "@") {
				tempReturn="40";
			}
			
			if (temporaryHex == "A") {
				tempReturn="41";
			}
			
			if (temporaryHex == "B") {
				tempReturn="42";
			}
			
			if (temporaryHex == "C") {
				tempReturn="43";
			}
			
			if (temporaryHex == "D") {
				tempReturn="44";
			}
			
			if (temporaryHex == "E") {
				tempReturn="45";
			}
			
			if (temporaryHex == "F") {
				tempReturn="46";
			}
			
			if (temporaryHex == "G") {
				tempReturn="47";
			}
			
			if (temporaryHex == "H") {
				tempReturn="48";
			}
			
			if (temporaryHex == "I") {
				tempReturn="49";
			}
			
			if (temporaryHex == "J") {
				tempReturn="4A";
			}
			
			if (temporaryHex == "K") {
				tempReturn="4B";
			}
			
			if (temporaryHex == "L") {
				tempReturn="4C";
			}
			
			if (temporaryHex == "M") {
				tempReturn="4D";
			}
			
			if (temporaryHex == "N") {
				tempReturn="4E";
			}
			
			if (temporaryHex == "O") {
				tempReturn="4F";
			}
			
			if (temporaryHex == "P") {
				tempReturn="50";
			}
			
			if (temporaryHex == "Q") {
				tempReturn="51";
			}
			
			if (temporaryHex == "R") {
				tempReturn="52";
			}
			
			if (temporaryHex == "S") {
				tempReturn="53";
			}
			
			if (temporaryHex == "T") {
				tempReturn="54";
			}

			if (temporaryHex == "U") {
				tempReturn="55";
			}

			if (temporaryHex == "V") {
				tempReturn="56";
			}
			
			if (temporaryHex == "W") {
				tempReturn="57";
			}

			if (temporaryHex == "X") {
				tempReturn="58";
			}
			
			if (temporaryHex == "Y") {
				tempReturn="59";
			}

			if (temporaryHex == "Z") {
				tempReturn="5A";
			}

			if (temporaryHex == "[") {
				tempReturn="5B";
			}

			if (temporaryHex == "\\") {
				tempReturn="5C";
			}

			if (temporaryHex == "]") {
				tempReturn="5D";
			}

			if (temporaryHex == "^") {
				tempReturn="5E";
			}

			if (temporaryHex == "_") {
				tempReturn="5F";
			}

			if (temporaryHex == "`") {
				tempReturn="60";
			}
			
			if (temporaryHex == "a") {
				tempReturn="61";
			}

			if (temporaryHex == "b") {
				tempReturn="62";
			}

			if (temporaryHex == "c") {
				tempReturn="63";
			}
			
			if (temporaryHex == "d") {
				tempReturn="64";
			}
			
			if (temporaryHex == "e") {
				tempReturn="65";
			}

			if (temporaryHex == "f") {
				tempReturn="66";
			}

			if (temporaryHex == "g") {
				tempReturn="67";
			}

			if (temporaryHex == "h") {
				tempReturn="68";
			}

			if (temporaryHex == "i") {
				tempReturn="69";
			}
			
			if (temporaryHex == "j") {
				tempReturn="6A";
			}
			
			if (temporaryHex == "k") {
				tempReturn="6B";
			}

			if (temporaryHex == "l") {
				tempReturn="6C";
			}

			if (temporaryHex == "m") {
				tempReturn="6D";
			}

			if (temporaryHex == "n") {
				tempReturn="6E";
			}

			if (temporaryHex == "o") {
				tempReturn="6F";
			}

			if (temporaryHex == "p") {
				tempReturn="70";
			}

			if (temporaryHex == "q") {
				tempReturn="71";
			}

			if (temporaryHex == "r") {
				tempReturn="72";
			}

			if (temporaryHex == "s") {
				tempReturn="73";
			}
			
			if (temporaryHex == "t") {
				tempReturn="74";
			}
			
			if (temporaryHex == "u") {
				tempReturn="75";
			}

			if (temporaryHex == "v") {
				tempReturn="76";
			}

			if (temporaryHex == "w") {
				tempReturn="77";
			}

			if (temporaryHex == "x") {
				tempReturn="78";
			}

			if (temporaryHex == "y") {
				tempReturn="79";
			}

			if (temporaryHex == "z") {
				tempReturn="7A";
			}

			if (temporaryHex == "{") {
				tempReturn="7B";
			}

			if (temporaryHex == "|") {
				tempReturn="7C";
			}

			if (temporaryHex == "}") {
				tempReturn="7D";
			}

			if (temporaryHex == "~") {
				tempReturn="7E";
			}
			
			return tempReturn;		
		}
		
		/// <summary>
		/// Fixes the text to exactly iLength characters, padding with spaces or cutting from the
		/// end, and then converts each character. ("AB", 4) becomes "AB  " and then "41422020". A
		/// length of 0 returns "". A negative length reaches Substring with a negative count and
		/// throws.
		/// </summary>
		public static string CharToHex(string cString, int iLength)
		{
			string tempReturn="";
			
			if (cString.Length < iLength) {
				cString = (cString).PadRight(iLength,' ');
			}
			
			else if (cString.Length > iLength) {
				cString = cString.Substring(0,iLength);
			}
			
			string tempString = cString;
			
			short numsplit = 0x0;
			
			// Each pass takes the first character and drops it from tempString. Because of the
			// padding or cutting above, exactly iLength passes empty the string.
			while (!(numsplit == iLength)) {
				string temporaryHex = tempString.Substring(0, 1);
				
				tempString = tempString.Substring(1);
				
				if (tempReturn=="") {
					tempReturn = convertHEX(temporaryHex);
				}
				
				else{
					tempReturn += convertHEX(temporaryHex);
				}
				
				numsplit += 1;
			}
			
			return tempReturn;
		}
		
		
		/// <summary>
		/// Produces lowercase two-digit hex for each character. Passing (char)0 means no separator.
		/// Otherwise the separator follows every pair, and the trailing one is cut off: ("OK", '-')
		/// gives "4f-4b-" and then "4f-4b".
		/// </summary>
		public static string StrToHex(string asciiString, char separatorChar)
		{
			// This early return is needed when a separator is set. Without it, an empty input
			// would reach Substring with a length of -1.
			if (asciiString == "")
				return "";
			
			string hex = "";
			string format = "{0:x2}";
			if (separatorChar != ((char) 0))
				format += separatorChar;
			
		  	foreach (char c in asciiString)
		  	{
				hex += String.Format(format, (uint)c);
		  	}
		  	
		  	if (separatorChar != ((char) 0))
		  		return hex.Substring(0, hex.Length - 1);
			
			return hex;
		}

		/// <summary>
		/// Splits on any of the given characters and drops empty pieces, so "a,,b" split on ','
		/// gives { "a", "b" }. The result array is first sized for the worst case and then shrunk
		/// to the number of pieces kept.
		/// </summary>
		public static string[] SplitString(string str, char[] chr)
		{
			string[] strSplit = str.Split(chr);
            string[] strRet = new string[strSplit.Length ];
            int i = 0;

            foreach (string st in strSplit)
            {
                if (string.IsNullOrEmpty(st) == false)
                {
                	strRet[i] = st;
                	i++;
                }
            }

            Array.Resize<string>(ref strRet , i);

            return strRet;
		}
		
		/// <summary>
		/// Holds the program, argument string and working directory as read-only values set once by
		/// the constructor. ToString joins them with ", ".
		/// </summary>
		public class CommandObject
		{
			private string _application;
			private string _arguments;
			private string _workingDirectory;
			
			public CommandObject(string application, string arguments, string workingDirectory)
			{
				_application = application;
				_arguments = arguments;
				_workingDirectory = workingDirectory;
			}
			
			public string Application
			{
				get {return _application; }
			}
			
			public string Arguments
			{
				get {return _arguments; }
			}
			
			public string WorkingDirectory
			{
				get {return _workingDirectory; }
			}
			
			public override string ToString()
			{
				string outString = string.Format("{0}, {1}, {2}", _application, _arguments, _workingDirectory);
				
				return outString;
			}
		}
		
		/// <summary>
		/// Execute the command Synchronously.
		/// </summary>
		/// <param name="command">command object with application and arguments</param>
		public string ExecuteCommand(CommandObject command)
		{
			string strReturn="";
			
	        //prepare the process to run
	        ProcessStartInfo start = new ProcessStartInfo(command.Application, command.Arguments);
	        // Redirecting standard output requires UseShellExecute to be false. Only standard
	        // output is captured; standard error is not redirected.
	        start.UseShellExecute = false;
	        // No console window
	        start.CreateNoWindow = true;
	        //redirect stdout so we can capture it.
	        start.RedirectStandardOutput = true;

	        // An empty working directory leaves the process with the default directory of
	        // ProcessStartInfo.
	        if (command.WorkingDirectory != "")
	        {
	            start.WorkingDirectory = command.WorkingDirectory;
	        }

		    try
		    {
		        //Execute the Comand specified by the Object.
		        
		        Process p = new Process();
		        p.StartInfo = start;
		        p.Start();
		        
		        // Output is read to the end before waiting for exit. If the wait came first, a
		        // child that fills the pipe buffer could block and never exit.
		        strReturn = p.StandardOutput.ReadToEnd();
		        
		        p.WaitForExit();
		        
		        // Close releases the process resources. Any code after this point must not touch
		        // p.
		        p.Close();
		    }
		    catch (Exception ex)
		    {
		        //return the exception message
		        strReturn = ex.Message;
		        
		        // On failure, the exception text is returned in place of program output, so
		        // callers cannot tell a start error from real output by the return type alone.
		        return strReturn;
		        
		    }
		    
		    return strReturn;
		}
	}
}
