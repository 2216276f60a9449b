/*
 * Turns a short string into a fixed 64-character string and back. The characters are placed in an
 * 8 by 8 grid, the grid is read out column by column from a start column stored in the first
 * character, and every cell after the first is shifted by three code points. Encrypt and Decrypt
 * are thin public entry points over the two private routines. Both routines return their input
 * unchanged when anything inside them throws, so a failure gives back the input string rather than
 * an exception.
 */
using System;
using System.Linq;

namespace Melradex.Shared.DataConnection.Encryption
{
    public class Encryptor
    {
        public static string Encrypt(string originalMessage)
        {
            return EncryptString(originalMessage);
        }

        public static string Decrypt(string encryptedString)
        {
            return DecryptString(encryptedString);
        }

        #region Hide Password Procedures
        /// <summary>
        /// Null or empty input yields an empty string. Input longer than 59 characters throws
        /// inside the try, so it is returned as is.
        /// </summary>
        static string EncryptString(string InString)
        {
            if (string.IsNullOrEmpty(InString)) return string.Empty;

            try
            {
                Int32 lastByte;
                Int32 curRow = -1;
                Int32 curCol;
                Int32 a = 0;

                int[,] StringMatrix = new int[8, 8];
                int[] StringArr = new int[64];


                if (InString.Length == 0)
                    throw (new Exception("String is empty"));

                if (InString.Length > 59)
                    throw (new Exception("String is to long (over 59 characters"));

                // Create a matrix filled with a 'space' charachter
                for (Int32 i = 0; i < 8; i++)
                {
                    for (Int32 y = 0; y < 8; y++)
                        StringMatrix[i, y] = 32;
                }

                // lastByte is half the length rounded up, and it becomes both the header character
                // and the first column read out. For "abc" it is 2, so the header is 'C' (2 + 65).
                if ((InString.Length % 2) == 0)
                {
                    lastByte = (InString.Length / 2);
                }
                else
                {
                    lastByte = (1 + (InString.Length / 2));
                }

                StringMatrix[0, 0] = (lastByte + 65);

                curCol = 0;

                // Fills the grid row by row, skipping cell [0,0], which holds the header. The
                // first row therefore takes at most seven characters and later rows take eight.
                while ((curCol <= InString.Length) && (curRow <= 7))
                {

                    if (curRow == -1)
                    {
                        a = 1;
                    }

                    else
                    {
                        a = 0;
                    }

                    curRow++;

                    for (; a <= 7 & curCol < InString.Length; a++)
                    {
                        StringMatrix[curRow, a] = System.Convert.ToInt32(InString.Substring(curCol, 1).FirstOrDefault());
                        curCol++;
                    }
                }

                for (Int32 i = a; i < 7 & curRow < 7; i++)
                {
                    StringMatrix[curRow, i] = 32;
                }

                for (Int32 i = curRow; i < 7; i++)
                {
                    for (Int32 y = 0; y < 7; y++)
                        StringMatrix[i, y] = 32;
                }

                // Reads columns lastByte through 7 top to bottom, then columns 0 to lastByte - 1
                // without cell [0,0]. Together with the header that is exactly 64 entries: 63 grid
                // cells plus 1.
                StringArr[0] = lastByte + 65;
                Int32 arrPointer = 1;
                for (Int32 h = lastByte; h <= 7; h++)
                {
                    for (Int32 w = 0; w <= 7; w++)
                    {
                        StringArr[arrPointer] = StringMatrix[w, h];
                        arrPointer++;
                    }
                }

                for (Int32 h = 0; h < lastByte; h++)
                {
                    for (Int32 w = 0; w <= 7 & arrPointer < StringArr.Length; w++)
                    {
                        if ((w != 0 || h != 0))
                        {
                            StringArr[arrPointer] = StringMatrix[w, h];
                            arrPointer++;
                        }
                    }
                }

                Int32 addOne = 1;
                string returnedString = string.Empty;

                returnedString += Convert.ToChar(StringArr[0]);

                for (; addOne < 64; addOne++)
                {
                    // Every entry after the header is shifted up by three, so padding spaces (32)
                    // come out as 35.
                    returnedString += Convert.ToChar(StringArr[addOne] + 3).ToString();
                }
                return returnedString;
            }
            catch
            {
                return InString;
            }
        }

        static string DecryptString(string EncryptedString)
        {
            if (string.IsNullOrEmpty(EncryptedString)) return string.Empty;

            try
            {
                int[] StringArr = new int[64];
                Int32 i;

                int arrPointer = 1;

                // The header character minus 65 gives the start column written by EncryptString;
                // for example, 'C' gives 2.
                int arrStart = EncryptedString.Substring(0, 1).ToCharArray()[0] - 65;



                // Writes characters back into the row-major array StringArr at row j, column i,
                // mirroring the column-wise read-out. Cell 0 is never written and stays 0.
                for (i = arrStart; i <= 7; i++)
                {
                    for (int j = 0; j <= 7; j++)
                    {
                        StringArr[(j * 8) + i] = EncryptedString.Substring(arrPointer, 1).ToCharArray()[0];
                        arrPointer += 1;
                    }
                }


                for (i = 0; i <= arrStart; i++)
                {
                    for (int j = 0; j <= 7 & arrPointer < EncryptedString.Length; j++)
                    {
                        if ((j != 0 || i != 0))
                        {
                            StringArr[(j * 8) + i] = EncryptedString.Substring(arrPointer, 1).ToCharArray()[0];
                            arrPointer += 1;
                        }
                    }
                }


                string retString = string.Empty;

                // Only the first 49 cells are turned back. Zero cells are skipped, each remaining
                // cell is shifted down by three, and Trim then drops the padding spaces.
                for (i = 0; i < 49; i++)
                {
                    if (StringArr[i] > 0)
                    {
                        retString += Convert.ToChar(StringArr[i] - 3).ToString();
                    }
                }

                return retString.Trim();
            }
            catch
            {
                return EncryptedString;
            }
        }
        #endregion
    }
}
