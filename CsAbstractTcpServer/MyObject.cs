using System;

//Do not change the namespace!
namespace MyObjects
{
    /// <summary>
    /// Runtime serialization matches fields by name, so renaming them breaks deserialization.
    /// </summary>
    [Serializable]
    public class MyObject
    {
        public int n1 = 0;
        public int n2 = 0;
        public string str = null;
    }
}
