/*
 * Holds a user name and password and keeps the password in persisted form only as a Base64 string
 * protected with the Windows data protection API. Encrypt and Decrypt convert between Password and
 * Hash, using the first ten characters of Key as extra entropy and a scope chosen by
 * MachineEncryption. PreSerialize and OnDeserialize run these conversions around XML persistence,
 * where Key, Hash and the scope flag round-trip but Password does not.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Renlerex.App.Base
{
    [Serializable]
    public class StoredCredentials: PersistentData
    {

        [NonSerialized] string _password;
        public StoredCredentials(bool decryptAllUsers = true)
        {
            MachineEncryption = decryptAllUsers;

            var randomBytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(randomBytes);
            // Masking the sign bit keeps the number in 0..2147483647, at most ten digits, and the
            // format pads it, so 42 becomes 0000000042 and the first ten characters are always the
            // random number.
            Key = (BitConverter.ToInt32(randomBytes, 0) & int.MaxValue).ToString("0000000000") + Guid.NewGuid().ToString().Replace("-", "");
            Secret = Guid.NewGuid().ToString().Replace("-", "") + DateTime.Now.Ticks.ToString();
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; it also creates a fresh Key, which
        /// deserialization then overwrites with the stored one.
        /// </summary>
        public StoredCredentials() : this(true)
        {

        }

        [XmlElement("User")]
        public string User { get; set; }

        [XmlIgnore]
        public string Password { get => _password; set => _password = value; }

        [XmlElement("A")]
        public string Hash { get; set; }

        [XmlElement("B")]
        public string Key { get; set; }

        [XmlElement("C")]
        public string Secret { get; set; }

        [XmlAttribute("M")]
        public bool MachineEncryption { get; set; }



        /// <summary>
        /// Performs encryption of the password and stores it in the Hash
        /// </summary>
        /// <returns></returns>
        public string Encrypt()
        {

            var data = Encoding.Unicode.GetBytes(Convert.ToString(Password));
            // Key must hold at least ten characters or Substring throws; Decrypt must use the same
            // entropy and scope, or Unprotect fails.
            var entropy = Encoding.Unicode.GetBytes(Convert.ToString(Key).Substring(0, 10));
            Hash = Convert.ToBase64String(ProtectedData.Protect(data, entropy, MachineEncryption ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser));
            return Hash;
        }


        /// <summary>
        /// Performs decryption of the Hash and stores it in the Password
        /// </summary>
        public void Decrypt()
        {
            var data = Convert.FromBase64String(Convert.ToString(Hash));
            var entropy = Encoding.Unicode.GetBytes(Convert.ToString(Key).Substring(0, 10));
            var scope= MachineEncryption ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
            Password = Encoding.Unicode.GetString(ProtectedData.Unprotect(data, entropy, scope));
            
        }

        /// <summary>
        /// Indicates if the password is decrypted
        /// </summary>
        [XmlIgnore]
        public bool Decrypted => Password != null;


        /// <summary>
        /// Hashes the password on serialization
        /// </summary>
        public override void PreSerialize()
        {
            Encrypt();
        }

        /// <summary>
        /// Decrypts data after deserialization
        /// </summary>
        public override void OnDeserialize()
        {
            Decrypt();
        }



    }
}
