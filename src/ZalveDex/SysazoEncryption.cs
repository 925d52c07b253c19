using System.Linq;
using System.Text;

namespace ZalveDex
{
    /// <summary>
    /// The suite's encoding of data files, registry values and passwords: each character XOR 9000,
    /// kept to its low byte, written as two hex digits, and the whole string reversed.
    /// </summary>
    public static class SysazoEncryption
    {
        public static string EncryptString(string input)
        {
            var hex = new StringBuilder();
            foreach (char c in input)
            {
                hex.Append(((byte)(c ^ 9000)).ToString("X2"));
            }
            return new string(hex.ToString().Reverse().ToArray());
        }

        public static string DecryptString(string input)
        {
            return UpdationAgent.TempDecryptString(input);
        }
    }
}
