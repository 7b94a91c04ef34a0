/*
 * Key/value pair of strings; the parameterless constructor leaves both null, and Equals is not
 * overridden, so equality is by reference.
 */
namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class LookupString
    {
        public LookupString() {}

        public LookupString(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }
}
