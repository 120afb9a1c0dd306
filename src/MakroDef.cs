using System.Collections.Generic;

namespace LordeNo
{
    /// <summary>
    /// A #macro of the project: its parameter names and body lines (comments already removed).
    /// </summary>
    public class MakroDef
    {
        public string Name;
        public string[] Params;
        public List<string> Lines = new List<string>();
    }
}
