// Stand-in for CryptoPro.Sharpei (CryptoPro .NET, assembly CryptoPro.Sharpei.Base), which is
// installed on Windows with CryptoPro CSP and served by no package registry. Compiled in only off
// Windows, with just what src/CMS.cs uses; it holds no GOST cryptography.
using System.Security.Cryptography;

namespace CryptoPro.Sharpei
{
    /// <summary>Stand-in for the GOST 28147-89 symmetric algorithm provider.</summary>
    public class Gost28147CryptoServiceProvider
    {
        public Gost28147CryptoServiceProvider()
        {
        }
    }

    /// <summary>Stand-in for the GOST R 34.10 key of a CSP key container.</summary>
    public class Gost3410CryptoServiceProvider : AsymmetricAlgorithm
    {
        private readonly CspParameters parameters;

        public Gost3410CryptoServiceProvider(CspParameters parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>The key container that the key lives in, as its CspParameters name it.</summary>
        public CspKeyContainerInfo CspKeyContainerInfo
        {
            get { return new CspKeyContainerInfo(parameters); }
        }
    }
}
