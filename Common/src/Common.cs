/*
 * Static helpers: extracting a bit field from a 16-bit value, deep-copying an object by
 * binary-serializing it to memory and reading it back, and recognising keys usable for typing a
 * decimal number.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Input;


namespace Common
{
    public class Common
    {

        #region Bit Manipulation Helper functions
        /// <summary>
        /// Shifts the field down and masks count low bits; for example, b = 180 (10110100), offset
        /// 2 and count 3 give 45 &amp; 7 = 5.
        /// </summary>
        public static Int16 GetBits(Int16 b, Int16 offset, Int16 count)
        {
            return (Int16)((b >> offset) & ((1 << count) - 1));
        }

        #endregion

        /// <summary>
        /// BinaryFormatter requires every type in obj's graph to be serializable, or Serialize
        /// throws.
        /// </summary>
        public static T DeepCopy<T>(T obj)
        {
            object retVal = null;
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(ms, obj);
                ms.Position = 0;
                retVal = bf.Deserialize(ms);
                ms.Close();
            }
            return (T)retVal;
        }


        /// <summary>
        /// Accepts comma or period as separator and digits from either the top row or the numpad,
        /// relying on D0-D9 and NumPad0-NumPad9 being contiguous enum ranges.
        /// </summary>
        public static bool IsDecimalKey(Key inKey)
        {
            if (inKey == Key.OemComma)
            {
                return true;
            }
            else if (inKey == Key.OemPeriod)
            {
                return true;
            }
            else if (inKey >= Key.D0 && inKey <= Key.D9)
            {
                return true;
            }
            else if (inKey >= Key.NumPad0 && inKey <= Key.NumPad9)
            {
                return true;
            }

            return false;
        }
    }
}
