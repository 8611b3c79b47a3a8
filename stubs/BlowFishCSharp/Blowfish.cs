// Stand-in for the BlowFishCSharp library (class Blowfish) that cubifyit uses to decipher
// .creation files and Axon to encipher build files. The cipher itself is handed to BouncyCastle's
// BlowfishEngine (standard Blowfish, 8-byte blocks). ScrambleKey and UnScrambleKey belong to the
// hiding of the key strings: this stand-in decodes nothing, and UnScrambleKey gives its argument
// back.
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace BlowFishCSharp
{
    public class Blowfish
    {
        private BlowfishEngine decipherEngine = new BlowfishEngine();
        private BlowfishEngine encipherEngine = new BlowfishEngine();

        public Blowfish(byte[] key)
        {
            decipherEngine.Init(false, new KeyParameter(key));
            encipherEngine.Init(true, new KeyParameter(key));
        }

        /// <summary>
        /// Enciphers the first length bytes of data in place, as Decipher deciphers them.
        /// </summary>
        public void Encipher(byte[] data, int length)
        {
            for (int offset = 0; offset + 8 <= length; offset += 8)
            {
                encipherEngine.ProcessBlock(data, offset, data, offset);
            }
        }

        /// <summary>
        /// Deciphers the first length bytes of data in place, block by block (ECB); a last part
        /// shorter than a block is left as it is.
        /// </summary>
        public void Decipher(byte[] data, int length)
        {
            for (int offset = 0; offset + 8 <= length; offset += 8)
            {
                decipherEngine.ProcessBlock(data, offset, data, offset);
            }
        }

        public static void ScrambleKey(string key)
        {
        }

        public static string UnScrambleKey(string key)
        {
            return key;
        }
    }
}
