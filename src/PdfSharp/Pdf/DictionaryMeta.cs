using System;
using System.Collections.Generic;
using System.Reflection;

namespace PdfSharp.Pdf
{
    /// <summary>
    /// Stores information about predefined PDF dictionaries.
    /// </summary>
    internal class DictionaryMeta
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DictionaryMeta"/> class.
        /// </summary>
        public DictionaryMeta(Type type)
        {
            FieldInfo[] fiArray = type.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            foreach (FieldInfo fi in fiArray)
            {
                object[] attributes = fi.GetCustomAttributes(typeof(KeyInfoAttribute), false);
                if (attributes.Length == 1)
                {
                    KeyInfoAttribute keyInfo = (KeyInfoAttribute)attributes[0];
                    KeyDescriptor descriptor = new KeyDescriptor(keyInfo);
                    descriptor.KeyValue = (string)fi.GetValue(null);
                    _keyDescriptors[descriptor.KeyValue] = descriptor;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="PdfSharp.Pdf.KeyDescriptor"/> with the specified key.
        /// </summary>
        public KeyDescriptor this[string key]
        {
            get
            {
                KeyDescriptor descriptor;
                this._keyDescriptors.TryGetValue(key, out descriptor);
                return descriptor;
            }
        }
        readonly Dictionary<string, KeyDescriptor> _keyDescriptors = new Dictionary<string, KeyDescriptor>();
    }
}
