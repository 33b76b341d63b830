/*
 * Checks an activation code against a serial number and decodes licence limits from it.
 * License.Validate splits the dash-separated code into groups and recomputes a CRC-32 over the
 * middle groups and the serial number. It does this through Crc, which keeps a running value and
 * passes each buffer to CrcCalc's lookup table. The code is rejected unless the decimal CRC equals
 * the first and last groups joined. Only after that check are the user limit, expiry and optional
 * options value decoded from reversed numeric groups, offset by character codes of the serial
 * number.
 */
using System;
using System.Linq;
using System.Text;
namespace SOLLETIX.Licensing
{
    /// <summary>
    /// Table-driven CRC engine. InitCalc fills the 256-entry table that Add reads, so both
    /// constructors allocate the table before calling it.
    /// </summary>
    class CrcCalc
    {
        /// <summary>
        /// crp is the polynomial XORed into table entries and crgi the starting register. crxo is
        /// XORed in and out on every Add, a nonzero fcrr selects reflected bit order, and crwd is
        /// the register width in bits.
        /// </summary>
        private uint crp;
        private uint crgi;
        private uint crxo;

        private uint[] acrpt;

        private byte fcrr;
        private byte crwd;

        public void InitCalc(uint crpNew, uint crgiNew, uint crxoNew, byte fcrrNew, byte crwdNew)
        {
            crp = crpNew;
            crgi = crgiNew;
            crxo = crxoNew;
            fcrr = fcrrNew;
            crwd = crwdNew;

            #region Align to byte
            // Each byte value is moved to the top of the register, reflected first when fcrr is
            // set. It is then shifted eight times, with the polynomial XORed in whenever a set bit
            // falls out, and reflected back to full width.
            for (uint iCrc = 0; iCrc <= 255; iCrc++)
            {
                if (fcrr > 0)
                {
                    uint FlippedCrc = 0;
                    FlippedCrc = Reflect(iCrc, 8);
                    acrpt[iCrc] = FlippedCrc << (crwd - 8);
                }
                else
                {
                    acrpt[iCrc] = iCrc << (crwd - 8);
                }
                #region Create Base Check Sum
                for (int i = 0; i < 8; i++)
                {
                    uint a;
                    bool HoldB;
                    a = acrpt[iCrc];
                    acrpt[iCrc] = acrpt[iCrc] << 1;
                    // Bit 31 is the one the previous shift pushed out.
                    HoldB = (a & 0x80000000) > 0 ? true : false;
                    if (HoldB == true)
                    {
                        a = crp;
                    }
                    else
                    {
                        a = 0;
                    }
                    acrpt[iCrc] = acrpt[iCrc] ^ a;
                }
                if (fcrr > 0)
                {
                    acrpt[iCrc] = Reflect(acrpt[iCrc], crwd);
                }



                #endregion

            }

            #endregion
        }
        public CrcCalc(uint crpNew, uint crgiNew, uint crxoNew, byte fcrrNew, byte crwdNew)
        {
            acrpt = new UInt32[256];
            InitCalc(crpNew, crgiNew, crxoNew, fcrrNew, crwdNew);
        }
        public CrcCalc()
        {
            acrpt = new UInt32[256];
            // These are the usual CRC-32 parameters: polynomial 0x04C11DB7, all-ones start and
            // final XOR, reflected, 32 bits wide.
            InitCalc(0x04C11DB7, 0xffffffff, 0xffffffff, 1, 32);
        }
        /// <summary>
        /// The start value is pre-XORed with crxo, because Add XORs crxo first and so sees crgi as
        /// the register. With the defaults, Reflect(0xFFFFFFFF, 32) ^ 0xFFFFFFFF is 0.
        /// </summary>
        public uint Init()
        {
            if (fcrr > 0)
                return (Reflect(crgi, crwd) ^ crxo);
            else
                return (crgi ^ crxo);
        }
        /// <summary>
        /// Bytes are consumed up to the first zero byte, so the buffer needs a terminating zero.
        /// The result is XORed with crxo again, so it can be passed back in to continue the same
        /// CRC over more data.
        /// </summary>
        public uint Add(uint crc, ref byte[] sCrc)
        {
            crc = crc ^ crxo;
            int i = 0;
            if (fcrr > 0)
            {

                // The reflected form shifts right and indexes the table by the low byte.
                while (sCrc[i] > 0)
                {
                    crc = (crc >> 8) ^ acrpt[(crc & 0xff) ^ sCrc[i++]];
                }
            }
            else
            {
                while (sCrc[i] > 0)
                {
                    // The non-reflected form indexes by the top byte of a crwd-bit register.
                    crc = (crc << 8) ^ acrpt[(crc >> (crwd - 8) & 0xff) ^ sCrc[i++]];
                }

            }
            return ((crc ^ crxo) & (uint)(-1L >> (32 - crwd)));
        }
        /// <summary>
        /// Reverses the lowest w bits and drops the rest. For example, Reflect(0b0011, 4) gives
        /// 0b1100 and Reflect(1, 8) gives 0x80.
        /// </summary>
        public uint Reflect(uint toref, byte w)
        {
            UInt32 i, j = 0;
            for (i = 1; i < (w + 1); i++)
            {
                if ((toref & 1) > 0)
                {
                    j |= (UInt32)(1 << (int)(w - i));
                }
                toref >>= 1;
            }
            return j;
        }
    }
    public class License
    {

        public static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// Returns true only when the group count and checksum match. The ref outputs are reset
        /// first, so on false they hold -1, -1 and 0. SerialNumber needs at least four characters
        /// and the decoded groups must be digits, otherwise indexing or Convert throws.
        /// </summary>
        public Boolean Validate(string ActivationCode, string SerialNumber, 
            ref int MaxUsers, ref int ExpiryDate, ref UInt32 Options)
        {
            string s1 = "";
            string s2 = "";
            string s3 = "";
            string s4 = "";
            string s5 = "";

            MaxUsers = -1;
            ExpiryDate = -1;
            Options = 0;

            int i2 = 0;
            // Ends as the dash count plus one, which is the number of groups.
            int count_ = 1;

            //Finding how many - are there in the activation code
            char[] CharArray = ActivationCode.ToCharArray();
            for (int i = 0; i < CharArray.Length; i++)
            {
                if (CharArray[i] == '-')
                {
                    count_ = count_ + 1;
                }
            }
            //Seperating bits in the activation code
            
            for (int i = 0; i < CharArray.Length; i++)
            {
                if (CharArray[i] == '-')
                {
                    i2 = i2 + 1;
                    continue;
                }
                // With five groups, the first and last go into s1 and groups 1 to 3 into s2 to s4.
                // Six groups also fill s5 from group 4. Any other count returns false at the first
                // non-dash character.
                if (count_ == 5)
                {
                    switch (i2)
                    {
                        case 0:
                        case 4:
                            s1 = s1 + CharArray[i];
                            break;
                        case 1:
                            s2 = s2 + CharArray[i];
                            break;
                        case 2:
                            s3 = s3 + CharArray[i];
                            break;
                        case 3:
                            s4 = s4 + CharArray[i];
                            break;
                        default:
                            break;
                    }
                }
                else if (count_ == 6)
                {
                    switch (i2)
                    {
                        case 0:
                        case 5:
                            s1 = s1 + CharArray[i];
                            break;
                        case 1:
                            s2 = s2 + CharArray[i];
                            break;
                        case 2:
                            s3 = s3 + CharArray[i];
                            break;
                        case 3:
                            s4 = s4 + CharArray[i];
                            break;
                        case 4:
                            s5 = s5 + CharArray[i];
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    return false;
                }
            }

            //Check Checksum
            string s;
            if (count_ == 5)
            {
                // The checksummed text is rebuilt from the middle groups only, so the checksum
                // groups never feed their own CRC.
                s = s2 + "-" + s3 + "-" + s4;
            }
            else
            {
                s = s2 + "-" + s3 + "-" + s4 + "-" + s5;
            }

            Crc crc1 = new Crc();
            // The zeroed 48-byte buffers supply the terminating zero that Add stops at. Longer
            // text makes BlockCopy throw.
            byte[] bCRCa = new byte[48];
            byte[] bCRCb = new byte[48];

            System.Text.ASCIIEncoding encoding=new System.Text.ASCIIEncoding();

            //Copy the characters into the CRC buffers
            System.Buffer.BlockCopy(encoding.GetBytes(s), 0, bCRCa, 0, encoding.GetBytes(s).Length);
            System.Buffer.BlockCopy(encoding.GetBytes(SerialNumber), 0, bCRCb, 0, encoding.GetBytes(SerialNumber).Length);

            //Adding the data to crc
            crc1.Add(ref bCRCa);
            crc1.Add(ref bCRCb);

            // The CRC is compared as unpadded decimal against the first and last groups joined.
            // For example, a CRC of 123456789 matches groups "1234" and "56789".
            string s6 = crc1.crcGet().ToString();
            if (s6 != s1)
            {
                return false;
            }
            //Decode the bits
            s2 = Reverse(s2);
            s4 = Reverse(s4);

            int num2 = Convert.ToInt32(s2);
            int num3 = Convert.ToInt32(s4);

            float num4 = 0;
            // Example with serial "ABCD" (length 4) and reversed s2 of 5414: 5414 - 68 ('D') - 66
            // ('B') = 5280, then /11 = 480, then /4 = 120 users. The float result is truncated
            // toward zero.
            num4 = num2 - SerialNumber[SerialNumber.Length - 1];
            num4 -= SerialNumber[SerialNumber.Length - 3];
            num4 /= 11;
            num4 /= SerialNumber.Length;
            MaxUsers = (int)num4;

            float num5 = 0;
            // Expiry uses the fourth- and third-from-last characters and divides by 7.
            num5 = num3 - SerialNumber[SerialNumber.Length - 4];
            num5 -= SerialNumber[SerialNumber.Length - 3];
            num5 /= 7;
            num5 /= SerialNumber.Length;
            ExpiryDate = (int)num5;

            // Options exist only in six-group codes and otherwise stay 0. The group is parsed as a
            // long and divided by 9.
            if (count_ == 6)
            {
                s5 = Reverse(s5);
                long num = Convert.ToInt64(s5);
                double num10 = 0;
                num10 = num - (int)SerialNumber[SerialNumber.Length - 2];
                num10 -= SerialNumber[SerialNumber.Length - 3];
                num10 /= 9;
                num10 /= SerialNumber.Length;

                Options = (uint)num10;

            }
            return true;
        }
    }

    /// <summary>
    /// Holds the running CRC across Add calls. NewCrc resets it to CrcCalc's start value, and the
    /// constructor calls NewCrc.
    /// </summary>
    class Crc
    {
        private UInt32 crc;
        private CrcCalc crccalc;

        public Crc()
        {
            crccalc = new CrcCalc();
            NewCrc();
        }
        public UInt32 crcGet()
        {
            return crc;
        }

        public void NewCrc()
        {
            crc = crccalc.Init();
        }

        public void Add(ref byte[] sCrc)
        {
            crc = crccalc.Add(crc, ref sCrc);
        }

        /// <summary>
        /// Returns the current value in decimal. The parameters and the cleared buffer play no part
        /// in the result.
        /// </summary>
        public string TextCrc(ref sbyte instring, int Leninstring)
        {
            sbyte[] text = new sbyte[32];
            Array.Clear(text, 0, text.Length);

            return crcGet().ToString();
        }
    }
}
