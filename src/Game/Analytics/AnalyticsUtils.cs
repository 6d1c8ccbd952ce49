/*
 * Reflection helpers that turn a DataModel payload into a dictionary from field name to value, and
 * check that dictionary for null values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Game.Analytics
{
    public class AnalyticsUtils
    {
        /// <summary>
        /// Reads the public and non-public instance fields of the runtime type, but not its
        /// properties. A null data argument gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, object> CreateDataDictionary(DataModel data)
        {
            var dict = new Dictionary<string, object>();
            if (data != null)
            {
                var fieldsFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                var fields = data.GetType().GetFields(fieldsFlags).ToList();

                foreach (var fieldInfo in fields)
                {
                    dict.Add(fieldInfo.Name, fieldInfo.GetValue(data));
                }
            }

            return dict;
        }

        /// <summary>
        /// Returns false at the first null value. An empty dictionary passes.
        /// </summary>
        public static bool ValidateForNullValue(Dictionary<string, object> dataDictionary)
        {
            foreach (var pair in dataDictionary)
            {
                if (pair.Value == null)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
