/*
 * Static helpers that convert between byte arrays, space-separated hex strings, integers, floats,
 * bit strings and ASCII text, plus the Modbus CRC-16 used by ComClient's CRC mode. Hex text is
 * written as uppercase two-digit bytes separated by spaces, and most parsers remove the spaces
 * before parsing. ChkCRC checks the frame length by function code, then compares the last two
 * bytes with GetCRC over the bytes before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanveBex.ComTools.Client
{
    public class Common
    {
        /// <summary>
        ///  将字符串形式的hex转换为字节型的hex。
        /// </summary>
        /// <param name="s">hex字符串，可含空格分隔</param>
        /// <returns>返回 指定字符串形式的hex</returns>
        public static Byte[] HexStr2Bytes(String s)
        {
            // Expects an even number of digits once spaces are removed: "01 03" gives {0x01,
            // 0x03}, while an odd count fails at the last Substring.
            s = s.Replace(" ", "");
            Byte[] bytes = new Byte[s.Length / 2];
            for (Int32 i = 0; i < s.Length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// 将字节型的hex转换为字符串形式的hex。
        /// </summary>
        /// <param name="data">转换的字节型hex数据</param>
        /// <returns>返回字母大写的hex字符串,以空格分隔</returns>
        public static String Bytes2HexStr(Byte[] data)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(data.Length * 3);
            foreach (Byte b in data)
            {
                // Each byte is written as two digits plus a space, so {10, 31} gives "0A 1F " with
                // a trailing space, which callers trim.
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
            }
            return sb.ToString().ToUpper();
        }

        /// <summary>
        /// The result is a double holding the float rounded to two decimal places; the bytes are
        /// read in array order as big-endian, the same as the hex text.
        /// </summary>
        public static double Bytes2Float(Byte[] data)
        {
            return Hex2Float(Bytes2HexStr(data));
        }
        public static double Bytes2Int(Byte[] data)
        {
            return Hex2Int(Bytes2HexStr(data));
        }
        public static double Bytes2UInt(Byte[] data)
        {
            return Hex2UInt(Bytes2HexStr(data));
        }

        /// <summary>
        /// int 转hex 
        /// </summary>
        /// <param name="iValue"></param>
        /// <returns></returns>
        public static string Int2Hex(Int32 iValue)
        {
            // Keeps the low 16 bits as "HH LL": 300 gives "12C", then "012C", then "01 2C"; -1
            // gives "ffffffff" and ends as "FF FF".
            string strHex = Convert.ToString(iValue, 16).ToUpper().PadLeft(4, '0');
            strHex = strHex.Substring(strHex.Length - 4, 4).Insert(2, " ");
            return strHex;
        }
        /// <summary>
        /// int 转hex 
        /// </summary>
        /// <param name="iValue"></param>
        /// <returns></returns>
        public static string Int2HexEx(Int32 iValue)
        {
            string strHex = Convert.ToString(iValue, 16).ToUpper().PadLeft(4, '0');
            strHex = strHex.Substring(strHex.Length - 4, 4).Insert(2, " ");
            // Only the low byte is returned: 300 gives "2C".
            return strHex.Split(' ')[1];
        }
        /// <summary>
        /// int 转 hex
        /// </summary>
        /// <param name="iValue"></param>
        /// <returns></returns>
        public static string Int322Hex(Int64 iValue)
        {
            // Keeps the low 32 bits as four bytes: 0x12345678 gives "12 34 56 78". Inserting from
            // the right keeps the earlier positions valid.
            string strHex = iValue.ToString("X").PadLeft(8, '0');
            strHex = strHex.Substring(strHex.Length - 8, 8);
            for (var i = 3; i > 0; i--)
            {
                strHex = strHex.Insert(i * 2, " ");
            }
            return strHex;
        }

        /// <summary>
        /// hex转为 int 类型
        /// </summary>
        /// <param name="strHex">需要转换的16进制字符串，以空格分隔</param>
        /// <returns >返回转换结果</returns>
        public static Int32 Hex2Int(String strHex)
        {
            // Up to four digits are parsed as signed 16-bit, so "00 0A" gives 10 but "FF FF" gives
            // -1; longer input is parsed as Int32.
            if (strHex.Length == 2)
            {
                strHex = "00" + strHex;
            }
            strHex = strHex.Replace(" ", "");
            Int32 iValue = 0;
            if (strHex.Length > 4)
            {
                iValue = Convert.ToInt32(strHex, 16);
            }
            else
            {
                iValue = Convert.ToInt16(strHex, 16);
            }
            return iValue;
        }

        /// <summary>
        /// 16进制转换为U32类型数
        /// </summary>
        /// <param name="strHex"></param>
        /// <returns></returns>
        public static UInt32 Hex2UInt(String strHex)
        {
            try
            {
                // Unlike Hex2Int, a two-digit input is not padded, and any parse failure returns 0
                // instead of throwing.
                strHex = strHex.Replace(" ", "");
                UInt32 iValue = 0;
                if (strHex.Length > 4)
                {
                    iValue = Convert.ToUInt32(strHex, 16);
                }
                else
                {
                    iValue = Convert.ToUInt16(strHex, 16);
                }
                return iValue;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// 把十六进制字符串转换成字符型浮点数
        /// </summary>
        /// <param name="hexString">十六进制字符串</param>
        /// <returns>转换后的字符串</returns>
        public static double Hex2Float(String hexString, int iDigits = 2)
        {
            hexString = hexString.Replace(" ", "");
            // The hex digits form one 32-bit pattern, and BitConverter reads it back as a float on
            // this machine's byte order: "41 20 00 00" gives 10.0.
            uint intHexValue = uint.Parse(hexString, System.Globalization.NumberStyles.AllowHexSpecifier);

            byte[] array = BitConverter.GetBytes(intHexValue);
            float fValue = BitConverter.ToSingle(array, 0);
            return Math.Round(Convert.ToDouble(fValue), iDigits);
        }

        /// <summary>
        /// float转hex
        /// </summary>
        /// <param name="fValue"></param>
        /// <returns></returns>
        public static string Float2Hex(float fValue)
        {
            byte[] normalBytes = BitConverter.GetBytes(fValue);
            // Reversing the bytes gives big-endian text on a little-endian machine: 10f gives "41
            // 20 00 00".
            return BitConverter.ToString(normalBytes.Reverse().ToArray()).Replace("-", " ");
        }

        /// <summary>
        /// 把十六进制转换为短整数形式（定制转换）
        /// </summary>
        /// <param name="strHex">十六进制字符串</param>
        /// <returns>转换后的字符串</returns>
        public static string Hex2ByteString(string strHex)
        {
            if (strHex.Split(' ').Length > 1)
            {
                // Character i of the result is bit i, counted from bit 0 of the first byte: "03
                // 00" gives "1100000000000000".
                return Reversal(Convert.ToString(Convert.ToInt16(strHex.Split(' ')[1], 16), 2).PadLeft(8, '0') + Convert.ToString(Convert.ToInt16(strHex.Split(' ')[0], 16), 2).PadLeft(8, '0'));
            }
            else
            {
                return Reversal(Convert.ToString(Convert.ToInt16(strHex, 16), 2).PadLeft(8, '0'));
            }
        }

        /// <summary>
        /// 短整数形式转换为十六进制（定制转换）
        /// </summary>
        /// <param name="strByteString">字符串</param>
        /// <returns>转换后的字符串</returns>
        public static string ByteString2Hex(string strByteString)
        {
            strByteString = Reversal(strByteString);
            // The inverse of Hex2ByteString for a 16-character string: "1100000000000000" gives
            // "03 00".
            return Int2Hex(Convert.ToInt16(strByteString.Substring(8, 8), 2)).Substring(3, 2) + " " + Int2Hex(Convert.ToInt16(strByteString.Substring(0, 8), 2)).Substring(3, 2);
        }

        /// <summary>
        /// 字符串逆序
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string Reversal(string input)
        {
            string strOn = "";
            for (int i = input.Length - 1; i >= 0; i--)
            {
                strOn = strOn + input[i];
            }
            return strOn;
        }

        /// <summary>
        /// 16进制转字符串
        /// </summary>
        /// <param name="strHex"></param>
        /// <returns></returns>
        public static string Hex2String(string strHex)
        {
            string strValue = "";
            foreach (string value in strHex.Split(' '))
            {
                strValue += AsciiCode2Char(Hex2Int(value));
            }
            return strValue;
        }

        /// <summary>
        /// 字符串转16进制
        /// </summary>
        /// <param name="strValue"></param>
        /// <returns></returns>
        public static string String2Hex(string strValue)
        {
            string strHex = "";
            foreach (char value in strValue.ToCharArray())
            {
                // Only the low byte of each char code is kept, so "AB" gives "41 42" and
                // characters above 0xFF lose their high byte.
                strHex = strHex + Common.Int2HexEx(value) + " ";
            }
            return strHex.Trim();
        }

        /// <summary>
        /// 把ASCii码转换为字符
        /// </summary>
        /// <param name="asciiCode">ASCii码</param>
        /// <returns>转换后的字符串</returns>
        public static string AsciiCode2Char(int asciiCode)
        {
            if (asciiCode < 0 || asciiCode > 255)
            {
                return "";
            }

            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            byte[] byteArray = new byte[] { (byte)asciiCode };

            return asciiEncoding.GetString(byteArray);
        }

        /// <summary>
        /// 校验modbus协议
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static bool ChkCRC(byte[] bytes)
        {
            string strHex = Common.Bytes2HexStr(bytes).Trim();
            return ChkCRC(strHex);
        }

        /// <summary>
        /// 校验modbus协议
        /// </summary>
        /// <param name="strHex"></param>
        /// <returns></returns>
        public static bool ChkCRC(string strHex)
        {
            // Fewer than six bytes can never be a valid frame here, so such input returns false
            // without computing a CRC.
            if (strHex.Split(' ').Length < 6)
            {
                return false;
            }
            string[] strHexs = strHex.Split(' ');
            string strFunc = strHexs[1];

            // Tokens are two hex digits and contain no comma, so this substring test matches
            // exactly the codes 01 to 04. A read response is address, function, byte count, data
            // and two CRC bytes: "01 03 02 00 0A" followed by a CRC needs 3 + 2 + 2 = 7 bytes.
            if ("01,02,03,04".Contains(strFunc))
            {
                int iLen = Hex2Int(strHexs[2]);
                if (strHexs.Length != 3 + iLen + 2)
                {
                    return false;
                }
            }
            // Write codes only need at least eight bytes; other function codes skip both length
            // checks and go straight to the CRC test.
            if ("05,06,0F,10".Contains(strFunc))
            {
                if (strHexs.Length < 8)
                {
                    return false;
                }
            }

            // The last six characters hold the two CRC bytes and one space; the rest is hashed.
            string oldCRC = strHex.Substring(strHex.Length - 6, 6).Replace(" ", "");
            string chkStr = strHex.Substring(0, strHex.Length - 6);

            // The case is ignored when comparing, so lowercase input still matches GetCRC's
            // uppercase result.
            return oldCRC.ToUpper() == Common.GetCRC(HexStr2Bytes(chkStr)).Replace(" ", "").ToUpper();
        }

        /// <summary>
        /// 计算CRC16校验码
        /// </summary>
        /// <param name="bytes">字节数组</param>
        /// <returns>校验结果</returns>
        public static string GetCRC(byte[] bytes)
        {
            // 计算CRC16
            int CRC = 0x0000ffff;
            // Reflected Modbus polynomial with a start value of 0xFFFF; bytes are taken least
            // significant bit first.
            int POLYNOMIAL = 0x0000a001;

            int i, j;
            int len = bytes.Length;

            for (i = 0; i < len; i++)
            {
                CRC ^= bytes[i];
                for (j = 0; j < 8; j++)
                {
                    int TT = CRC & 1;
                    CRC >>= 1;
                    CRC &= 0x00007fff;
                    if (TT == 1)
                    {
                        CRC ^= POLYNOMIAL;
                    }
                    CRC &= 0x0000ffff;
                }
            }

            string[] strCRC = new string[2];
            strCRC[1] = Convert.ToString((byte)(CRC >> 8 & 0x00FF), 16).PadLeft(2, '0').ToUpper();
            strCRC[0] = Convert.ToString((byte)(CRC & 0x00FF), 16).PadLeft(2, '0').ToUpper();

            // The low byte comes first, in the order Modbus RTU sends it: "01 03 00 00 00 01"
            // gives "84 0A".
            return strCRC[0] + " " + strCRC[1];
        }

        /// <summary>
        /// 合并字节数组
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static byte[] ArrayCombine(params byte[][] value)
        {
            // Concatenates the arrays in the order they are passed; no arrays gives an empty
            // result.
            List<byte> result = new List<byte>();
            foreach (var item in value)
            {
                for (var i = 0; i < item.Length; i++) result.Add(item[i]);
            }
            return result.ToArray();
        }
    }
}
