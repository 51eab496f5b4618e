/*
 * Stores values in two tables: 1024 integer slots that all start at zero, with range-checked get
 * and set, and a sparse map of strings keyed by any int. SetInt and GetInt return false outside
 * 0..1023, and GetInt then outputs 0.
 */
using System;
using System.Collections.Generic;

namespace DalraDor.Utility
{
    public class CsValue
    {
        List<int> intValues;
        Dictionary<int, string> strValues;

        public CsValue()
        {
            Initialize();
        }

		void Initialize()
        {
            intValues = new List<int>(new int[1024]);
            strValues = new Dictionary<int, string>();
        }

        public bool SetInt(int index, int value)
        {
            if (index >= 0 && index < intValues.Count)
            {
                intValues[index] = value;
                return true;
            }

            return false;
        }

        public bool GetInt(int index, out int value)
        {
            if (index >= 0 && index < intValues.Count)
            {
                value = intValues[index];
                return true;
            }

            value = default(int);
            return false;
        }

        /// <summary>
        /// Accepts any index, including negative ones, overwrites any existing entry and always
        /// returns true.
        /// </summary>
        public bool SetStr(int index, string str)
        {
            strValues[index] = str;
            return true;
        }

        public bool GetStr(int index, out string str)
        {
            return strValues.TryGetValue(index, out str);
        }
    }
}
