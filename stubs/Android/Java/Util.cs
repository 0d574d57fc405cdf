// Stand-in for Mono.Android (Java.Util, Java.Text, Java.Security(.Spec)): locale, calendar and date formats over .NET culture; RSA signatures over System.Security.Cryptography.
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        public Locale(string language) { Language = language.ToLowerInvariant(); }
        public Locale(string language, string country) : this(language) { Country = country; }
        public string Language { get; }
        public string Country { get; } = "";
        public static Locale Default => new Locale(CultureInfo.CurrentCulture.TwoLetterISOLanguageName, new RegionInfo(CultureInfo.CurrentCulture.Name.Contains('-') ? CultureInfo.CurrentCulture.Name : "US").TwoLetterISORegionName);
        public override string ToString() => Language + (Country.Length > 0 ? "_" + Country : "");
    }

    public class Calendar : Java.Lang.Object
    {
        readonly CultureInfo culture;
        Calendar(CultureInfo culture) { this.culture = culture; }
        public static Calendar GetInstance(Locale locale) => new Calendar(CultureInfo.CurrentCulture);
        // java.util.Calendar: SUNDAY = 1 ... SATURDAY = 7
        public int FirstDayOfWeek => (int)culture.DateTimeFormat.FirstDayOfWeek + 1;
    }

    public class Date : Java.Lang.Object
    {
        public Date(long milliseconds) { Time = milliseconds; }
        public long Time { get; }
        internal DateTime Local => DateTimeOffset.FromUnixTimeMilliseconds(Time).LocalDateTime;
    }
}

namespace Java.Text
{
    public class DateFormat : Java.Lang.Object
    {
        public const int Full = 0, Long = 1, Medium = 2, Short = 3;
        readonly int style;
        DateFormat(int style) { this.style = style; }
        public static DateFormat GetDateInstance(int style) => new DateFormat(style);
        public string Format(Java.Util.Date date) => date.Local.ToString(style == Short ? "d" : style == Full ? "D" : style == Long ? "D" : "d", CultureInfo.CurrentCulture);
    }
}

namespace Java.Security
{
    public interface IPublicKey : Android.Runtime.IJavaObject { }

    internal sealed class RsaPublicKey : Java.Lang.Object, IPublicKey
    {
        public readonly RSA Rsa;
        public RsaPublicKey(RSA rsa) { Rsa = rsa; }
    }

    public class GeneralSecurityException : Java.Lang.Exception
    {
        public GeneralSecurityException(string message) : base(message) { }
    }

    public class KeyFactory : Java.Lang.Object
    {
        public static KeyFactory GetInstance(string algorithm) => algorithm == "RSA" ? new KeyFactory() : throw new GeneralSecurityException(algorithm + " KeyFactory not available");

        public IPublicKey GeneratePublic(Spec.X509EncodedKeySpec keySpec)
        {
            var rsa = RSA.Create();
            try { rsa.ImportSubjectPublicKeyInfo(keySpec.Encoded, out _); }
            catch (CryptographicException e) { throw new Spec.InvalidKeySpecException(e.Message); }
            return new RsaPublicKey(rsa);
        }
    }

    public class Signature : Java.Lang.Object
    {
        RSA key;
        readonly System.IO.MemoryStream data = new System.IO.MemoryStream();
        public static Signature GetInstance(string algorithm) => algorithm == "SHA1withRSA" ? new Signature() : throw new GeneralSecurityException(algorithm + " Signature not available");
        public void InitVerify(IPublicKey publicKey) => key = ((RsaPublicKey)publicKey).Rsa;
        public void Update(byte[] bytes) => data.Write(bytes, 0, bytes.Length);
        public bool Verify(byte[] signature) => key.VerifyData(data.ToArray(), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
    }
}

namespace Java.Security.Spec
{
    public class X509EncodedKeySpec : Java.Lang.Object
    {
        public X509EncodedKeySpec(byte[] encodedKey) { Encoded = encodedKey; }
        public byte[] Encoded { get; }
    }

    public class InvalidKeySpecException : GeneralSecurityException
    {
        public InvalidKeySpecException(string message) : base(message) { }
    }
}
