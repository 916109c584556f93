using System.Xml.Serialization;

namespace PriviTro
{
    //Parameter für GSE-Variablen -> können an den Kunden gesendet werden
    //bzw vom CCE gesendet werden.
    public class GSEParamList
    {
        /// <summary>
        /// An array of key/value pairs; public fields and a parameterless constructor are what
        /// XmlSerializer needs.
        /// </summary>
        public GSEParam[] Parameters;
        public GSEParamList()
        {
        }
    }

    public class GSEParam
    {
        /// <summary>
        /// Both Key and Value are strings, so typed values have to be converted to text.
        /// </summary>
        public string Key;
        public string Value;
    }
}
