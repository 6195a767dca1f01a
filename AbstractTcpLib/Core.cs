/*
 * Frames objects and byte arrays for a TCP link and decodes them again in a receive loop.
 * CreatePacket writes a 4-byte payload length, an option byte from PacketOptions and the payload,
 * which is a BinaryFormatter image or a byte array that the flags say may be deflated and
 * AES-encrypted. GetPackets buffers incoming chunks, waits for a whole payload, reverses
 * encryption and compression, binds types through SafeBinder and passes each packet as a CommData
 * to a callback, or relays chunks to a linked socket. Both ends need AesEncryptor instances built
 * from the same inputs. UserAuthentication adds Windows domain, credential and group helpers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Collections;
using System.Reflection;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using System.Globalization;

namespace AbstractTcpLib
{
    /// <summary>
    /// Holds the nested packet, encryption, utility and account types; an instance carries no state
    /// of its own.
    /// </summary>
    public class Core
    {
        public Core()
        {
        }

        /// <summary>
        /// Packs the four packet flags into the low four bits of one header byte and reads them
        /// back. For each flag a clear bit means the enum member with value 0; bits 4 to 7 are
        /// never read here.
        /// </summary>
        public class PacketOptions
        {
            /// <summary>
            /// BitArray takes bit 0 from the least significant bit of the byte, so 0x0A (bits 1 and
            /// 3 set) decodes to SerializedData, encryption Disabled, compression Enabled and array
            /// encoding Disabled.
            /// </summary>
            public PacketOptions(Byte options)
            {
                Byte[] p = new Byte[1] { options };
                this.options = p;
                this.bits = new BitArray(this.options);

                dataFormat = (DataFormat)GetOption(0);
                encryption = (Encryption)GetOption(1);
                compression = (Compression)GetOption(2);
                arrayEncoding = (ArrayEncoding)GetOption(3);
            }

            /// <summary>
            /// The field initializer has already made options a single zero byte, so all eight bits
            /// start clear and the public fields start at their 0 members: SerializedData, with
            /// encryption, compression and array encoding Enabled, until a caller sets them.
            /// </summary>
            public PacketOptions()
            {
                bits = new BitArray(options);
            }

            /// <summary>
            /// All four flag enums give 0 to the state whose bit is clear, so an all-zero option
            /// byte describes a serialized object that is encrypted, compressed and array encoded.
            /// </summary>
            public enum Encryption
            {
                Enabled = 0,
                Disabled = 1,
            }

            public enum Compression
            {
                Enabled = 0,
                Disabled = 1,
            }

            public enum DataFormat
            {
                SerializedData = 0,
                ByteArray = 1,
            }

            public enum ArrayEncoding
            {
                Enabled = 0,
                Disabled = 1,
            }


            /// <summary>
            /// One-byte backing array for bits; GetOptionsByte copies all eight bits back into it,
            /// so bits 4 to 7 of a decoded byte survive a round trip unchanged.
            /// </summary>
            Byte[] options = new Byte[1];
            BitArray bits;

            public DataFormat dataFormat;           //(SerializedObject, ByteArray)
            public Encryption encryption;           //(Enabled, Disabled)
            public Compression compression;         //(Enabled, Disabled)
            public ArrayEncoding arrayEncoding;     //(Enabled = array of bytes, Disabled = byte stream)

            /// <summary>
            /// Index is a bit position from 0 to 3; a set bit yields 1, which the constructor casts
            /// to the enum member with value 1.
            /// </summary>
            private int GetOption(int index)
            {
                return bits.Get(index) ? 1 : 0;
            }

            /// <summary>
            /// Maps 0 to a clear bit and any other value to a set bit; GetOptionsByte ignores the
            /// Boolean result, and indexes 0 to 3 always lie inside the eight bits.
            /// </summary>
            private Boolean SetValue(int index, int value)
            {
                try
                {
                    bits.Set(index, (value == 0) ? false : true);
                    return true;
                }
                catch (Exception) { return false; }
            }

            /// <summary>
            /// BitArray.CopyTo into a byte array packs eight bits per byte in the same order the
            /// constructor read them, so bit 0 lands in the least significant bit again.
            /// </summary>
            private void ConvertToByte()
            {
                bits.CopyTo(options, 0);
            }

            /// <summary>
            /// Writes the four public fields into their bits before packing, so changes made to the
            /// fields after construction show up here. A raw byte array sent in the clear
            /// (ByteArray, Disabled, Disabled, Disabled) sets bits 0 to 3 and gives 0x0F; an
            /// encrypted internal XML packet gives 0x05.
            /// </summary>
            public Byte GetOptionsByte()
            {
                SetValue(0, (int)dataFormat);
                SetValue(1, (int)encryption);
                SetValue(2, (int)compression);
                SetValue(3, (int)arrayEncoding);

                ConvertToByte();

                return options[0];
            }
        }

        /// <summary>
        /// Carries one decoded packet to the callback: the payload bytes, the object made from
        /// them, its runtime type and the session id. The constructors differ in which of the bytes
        /// and the object are already at hand.
        /// </summary>
        [Serializable()]
        public class CommData
        {
            /// <summary>
            /// Copies the first count bytes and deserializes them as an uncompressed image through
            /// DeSerialize, which also fills type on its first pass; if both binding passes fail,
            /// deSerialized is the XmlObject error report instead.
            /// </summary>
            public CommData(ref Byte[] serializedData, Int32 count, Assembly assembly)
            {
                data = new Byte[count];
                Array.Copy(serializedData, data, count);
                deSerialized = Utilities.DeSerialize(data, ref type, PacketOptions.Compression.Disabled, assembly);
            }

            /// <summary>
            /// Used by GetPackets once the object is decoded; count must not exceed the array
            /// length, and the copy keeps data apart from the caller's array.
            /// </summary>
            public CommData(object o, ref Byte[] serializedData, Int32 count)
            {
                data = new Byte[count];
                deSerialized = o;
                type = o.GetType();
                Array.Copy(serializedData, data, count);
            }

            /// <summary>
            /// Builds a payload locally from an object, as the disconnect notices in GetPackets do;
            /// data is the uncompressed BinaryFormatter image, so o must be of a serializable type
            /// or Serialize throws.
            /// </summary>
            public CommData(object o, string sessionId)
            {
                data = Utilities.Serialize(o, PacketOptions.Compression.Disabled);
                deSerialized = o;
                type = o.GetType();
                this.sessionId = sessionId;
            }

            /// <summary>
            /// Empty after the first two constructors; GetPackets sets it to the session id, or to
            /// empty when it has no session, before invoking the callback.
            /// </summary>
            public String sessionId = "";
            public Byte[] data = null;
            public object deSerialized = null;
            public Type type = null;

            /// <summary>
            /// ChangeType to the object's own type hands the same value back, since the runtime
            /// type already matches; a null deSerialized throws here because GetType is called on
            /// it.
            /// </summary>
            public object GetObject()
            {
                return Convert.ChangeType(deSerialized, deSerialized.GetType());
            }

            public override string ToString()
            {
                return deSerialized.ToString();
            }
        }

        /// <summary>
        /// Keeps a user name and password in memory only as Base64 AES ciphertext under a key and
        /// vector drawn at random for this instance, and decrypts them on request.
        /// </summary>
        public class LogIn
        {
            private string username;
            private string password;

            private AesEncryptor cryptor;

            /// <summary>
            /// Twelve random bytes encode to exactly 16 Base64 characters with no padding (four
            /// 3-byte groups of 4 characters each), and 16 ASCII characters make the 16-byte vector
            /// AES needs.
            /// </summary>
            private String GetRandom16CharacterString()
            {
                Byte[] s = new Byte[12];

                using (RandomNumberGenerator rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(s);
                }

                return Convert.ToBase64String(s);
            }

            public LogIn(string username, string password)
            {
                // The first random string serves as the password and the second as the
                // initialization vector; with a 256-bit key size, 32 bytes are taken from the
                // password derivation.
                cryptor = new AesEncryptor(GetRandom16CharacterString(), "QtIdCl", "SHA1", 1, GetRandom16CharacterString(), 256);   //password and initialization vector used by this instance only

                // Both values pass through the string overload of Encrypt, so the fields hold
                // Base64 text rather than the plain values.
                this.username = cryptor.Encrypt(username);
                this.password = cryptor.Encrypt(password);
            }

            public string GetUsername()
            {
                return cryptor.Decrypt(username);
            }

            public string GetPassword()
            {
                return cryptor.Decrypt(password);
            }

            /// <summary>
            /// Disposes the cryptor's current encryptor and clears its AES provider; the stored
            /// ciphertexts stay in the fields but can only be read back through that cryptor.
            /// </summary>
            public void Close()
            {
                cryptor.Close();
            }
        }

        /// <summary>
        /// Wraps one AES key and vector derived in the constructor and encrypts or decrypts whole
        /// buffers with them. Each call builds a fresh transform under threadLock, so calls from
        /// several threads run one at a time, and the string overloads carry ciphertext as Base64.
        /// </summary>
        public class AesEncryptor
        {

            #region Startup

            /// <summary>
            /// ASCII bytes of the vector string; AES takes a 16-byte vector, so the string needs 16
            /// single-byte characters or creating a transform throws.
            /// </summary>
            private byte[] InitialVectorBytes;
            private byte[] SaltValueBytes;
            /// <summary>
            /// KeySize / 8 bytes taken from DerivedPassword, for example 32 bytes for the default
            /// 256; AES accepts only 16, 24 or 32 bytes.
            /// </summary>
            private byte[] KeyBytes;

            AesCryptoServiceProvider aes;
            PasswordDeriveBytes DerivedPassword;
            /// <summary>
            /// Encryptor and Decryptor are overwritten by the transform each Encrypt or Decrypt
            /// call creates and disposes, so they hold the last one used; EncryptingCryptoStream is
            /// overwritten the same way.
            /// </summary>
            ICryptoTransform Encryptor;
            ICryptoTransform Decryptor;
            CryptoStream EncryptingCryptoStream;

            /// <summary>
            /// Serializes Encrypt and Decrypt, since both overwrite the shared transform and stream
            /// fields while they work.
            /// </summary>
            private object threadLock;

            /// <summary>
            /// The same Password, Salt, HashAlgorithm, PasswordIterations, InitialVector and
            /// KeySize yield the same key and vector, which is what lets instances at both ends of
            /// a connection read each other's output.
            /// </summary>
            public AesEncryptor(string Password, string Salt = "Kosher", string HashAlgorithm = "SHA1", int PasswordIterations = 1, string InitialVector = "OFRna73m*aze01xY", int KeySize = 256)
            {
                InitialVectorBytes = Encoding.ASCII.GetBytes(InitialVector);
                SaltValueBytes = Encoding.ASCII.GetBytes(Salt);

                DerivedPassword = new PasswordDeriveBytes(Password, SaltValueBytes, HashAlgorithm, PasswordIterations);

                // GetBytes is called once, so the key is the first KeySize / 8 bytes of the
                // derivation; a further call would return the following, different bytes.
                KeyBytes = DerivedPassword.GetBytes(KeySize / 8);
                aes = new AesCryptoServiceProvider();
                // This first transform never encrypts anything: Encrypt assigns a new one to the
                // field before writing.
                Encryptor = aes.CreateEncryptor(KeyBytes, InitialVectorBytes);

                threadLock = new object();
            }

            /// <summary>
            /// Disposes the transform currently held in Encryptor and clears the AES provider that
            /// every later Encrypt and Decrypt call would build transforms from.
            /// </summary>
            public void Close()
            {
                Encryptor.Dispose();
                aes.Clear();
            }

            #endregion

            #region Methods

            /// <summary>
            /// Encrypts the whole array with a new transform per call, so each result starts from
            /// the key and vector rather than from the previous call's state. With the provider's
            /// default CBC mode and PKCS7 padding the output is the input rounded up to the next
            /// multiple of 16, plus a full block when already a multiple: 5 bytes give 16, 16 bytes
            /// give 32.
            /// </summary>
            public Byte[] Encrypt(Byte[] PlainTextBytes)
            {
                Byte[] retVal;

                lock (threadLock)
                {
                    using (MemoryStream MemStream = new MemoryStream())
                    using (ICryptoTransform Encryptor = this.Encryptor = aes.CreateEncryptor(KeyBytes, InitialVectorBytes))
                    using (EncryptingCryptoStream = new CryptoStream(MemStream, Encryptor, CryptoStreamMode.Write))
                    {
                        EncryptingCryptoStream.Write(PlainTextBytes, 0, PlainTextBytes.Length);
                        // FlushFinalBlock writes the padded last block; reading MemStream before
                        // it would miss up to 16 bytes of ciphertext.
                        EncryptingCryptoStream.FlushFinalBlock();
                        retVal = MemStream.ToArray();
                    }
                }

                return retVal;
            }

            /// <summary>
            /// Turns text into UTF-8 bytes, encrypts them and returns Base64 so the result can
            /// travel as a string; Decrypt(string) reverses each step in the opposite order.
            /// </summary>
            public string Encrypt(string PlainText)
            {
                return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(PlainText)));
            }

            /// <summary>
            /// Decrypts with a new transform per call and returns null instead of throwing when
            /// anything fails, such as a different key or vector, corrupt data or a length that is
            /// not a whole number of blocks; GetPackets turns that null into an "Encryption
            /// Failure" result.
            /// </summary>
            public Byte[] Decrypt(Byte[] CipherTextBytes)
            {
                // Padding makes plaintext shorter than its ciphertext, so a buffer of the
                // ciphertext length always fits; it is trimmed below to the count read, so 32
                // cipher bytes carrying 16 plain bytes end as a 16-byte array.
                Byte[] PlainTextBytes = new Byte[CipherTextBytes.Length];
                int ByteCount = 0;

                lock (threadLock)
                {
                    try
                    {
                        using (MemoryStream MemStream = new MemoryStream(CipherTextBytes))
                        using (ICryptoTransform Decryptor = this.Decryptor = aes.CreateDecryptor(KeyBytes, InitialVectorBytes))
                        using (CryptoStream CryptoStream = new CryptoStream(MemStream, Decryptor, CryptoStreamMode.Read))
                            ByteCount = CryptoStream.Read(PlainTextBytes, 0, PlainTextBytes.Length);

                        // Array.Resize keeps the first ByteCount bytes and drops the slack left by
                        // the padding.
                        if (PlainTextBytes.Length != ByteCount)
                            Array.Resize<Byte>(ref PlainTextBytes, ByteCount);
                    }
                    catch(Exception)
                    {
                        PlainTextBytes = null;
                    }
                }

                return PlainTextBytes;
            }

            /// <summary>
            /// Expects Base64 text as produced by Encrypt(string); malformed Base64 throws from
            /// Convert.FromBase64String, which runs before and outside the catch in the byte
            /// overload.
            /// </summary>
            public string Decrypt(string CipherText)
            {
                return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(CipherText)));
            }

            #endregion

        }

        /// <summary>
        /// Static helpers for the packet path: text and byte conversions, raw deflate,
        /// BinaryFormatter serialization with type binders, address lookup, packet building and the
        /// two receive loops.
        /// </summary>
        public static class Utilities
        {
            #region Basic Conversions and Testing

            /// <summary>
            /// Uses UTF-16 little-endian, the encoding StringToBytes uses by default, so it undoes
            /// that call but misreads UTF-8 input.
            /// </summary>
            public static String BytesToString(Byte[] data)
            {
                return Encoding.Unicode.GetString(data);
            }

            /// <summary>
            /// Decodes only the first numBytesToConvertInBuffer bytes, so a receive buffer can be
            /// read without its unused tail.
            /// </summary>
            public static String BytesToString(Byte[] data, int numBytesToConvertInBuffer, Boolean unicode = true)
            {
                if (unicode)
                    return Encoding.Unicode.GetString(data, 0, numBytesToConvertInBuffer);
                else
                    return Encoding.UTF8.GetString(data, 0, numBytesToConvertInBuffer);
            }

            /// <summary>
            /// UTF-16 takes two bytes per character of basic text, so "abc" gives 6 bytes against 3
            /// with UTF-8; CreateInternalPacket uses the UTF-16 default and GetPackets decodes with
            /// BytesToString to match.
            /// </summary>
            public static Byte[] StringToBytes(String text, Boolean unicode = true)
            {
                if (unicode)
                    return Encoding.Unicode.GetBytes(text);
                else
                    return Encoding.UTF8.GetBytes(text);
            }

            /// <summary>
            /// Reads GetBuffer only up to Length so unused capacity is not decoded; the stream must
            /// expose its buffer, as one made with the parameterless constructor does, or GetBuffer
            /// throws.
            /// </summary>
            public static String StreamToString(MemoryStream data)
            {
                return Encoding.Unicode.GetString(data.GetBuffer(), 0, (int)data.Length);
            }
            #endregion

            #region Compression


            /// <summary>
            /// Raw deflate with no zlib or gzip header, at the fastest level; Inflate is its
            /// reverse, and both ends must use this pair.
            /// </summary>
            private static Byte[] Deflate(Byte[] buffer)
            {
                using (var output = new MemoryStream())
                {
                    using (var dstream = new DeflateStream(output, CompressionLevel.Fastest))
                    {
                        using (var input = new MemoryStream(buffer))
                        {
                            input.CopyTo(dstream);
                            // Closing the deflate stream flushes its final block into output and
                            // closes output too; ToArray still works on a closed MemoryStream, so
                            // reading it afterwards gets the complete data, where reading before
                            // the close could cut it short.
                            dstream.Close();
                            return output.ToArray();
                        }
                    }
                }
            }

            /// <summary>
            /// Reverses Deflate; input that is not a raw deflate stream throws InvalidDataException
            /// out of CopyTo, and nothing here catches it.
            /// </summary>
            private static Byte[] Inflate(byte[] buffer)
            {
                using (var input = new MemoryStream(buffer))
                {
                    using (var dstream = new DeflateStream(input, CompressionMode.Decompress))
                    {
                        using (var output = new MemoryStream())
                        {
                            dstream.CopyTo(output);
                            dstream.Close();

                            output.Position = 0;

                            return output.ToArray();
                        }
                    }
                }
            }
            #endregion

            #region Serialization
            /// <summary>
            /// Writes o with BinaryFormatter and returns the whole image, deflated when deflated is
            /// Enabled; an object of a non-serializable type throws out of this method. The result
            /// is null only if the formatter wrote nothing.
            /// </summary>
            public static Byte[] Serialize(Object o, PacketOptions.Compression deflated)
            {
                Byte[] SerializedObject = null;

                MemoryStream obj_stream = new MemoryStream();
                BinaryFormatter binaryFormatter = new BinaryFormatter();

                binaryFormatter.Serialize(obj_stream, o);

                if (obj_stream.Length > 0)
                {
                    if (deflated == PacketOptions.Compression.Enabled)
                    {
                        obj_stream.Position = 0;
                        SerializedObject = Deflate(obj_stream.ToArray());
                    }
                    else
                    {
                        obj_stream.Position = 0;
                        SerializedObject = obj_stream.ToArray();
                    }
                }

                obj_stream.SetLength(0);
                obj_stream.Close();

                return SerializedObject;
            }

            /// <summary>
            /// Deserializes in up to two passes. The first inflates when deflated is Enabled, binds
            /// through SafeBinder and sets type on success. If it throws, a second pass binds
            /// through TypeConvertor, which maps type names onto assembly and leaves type unset; if
            /// that throws too, the result is an XmlObject named DeserializationException whose
            /// text carries the first pass's error message.
            /// </summary>
            public static Object DeSerialize(Byte[] serializedObject, ref Type type, PacketOptions.Compression deflated, System.Reflection.Assembly assembly)
            {
                Object o = null;

                try
                {
                    // The second pass reuses serializedObject, so it sees the inflated bytes when
                    // Inflate succeeded and the original bytes when Inflate itself threw.
                    if (deflated == PacketOptions.Compression.Enabled)
                        serializedObject = Inflate(serializedObject);

                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    binaryFormatter.Binder = new SafeBinder(assembly);
                    o = binaryFormatter.Deserialize(new MemoryStream(serializedObject));
                    type = o.GetType();
                }
                catch (Exception e)
                {
                    //see if x-assembly pass can deserialize the object
                    try
                    {
                        BinaryFormatter binaryFormatter = new BinaryFormatter();
                        binaryFormatter.Binder = new TypeConvertor(assembly);
                        o = binaryFormatter.Deserialize(new MemoryStream(serializedObject));
                    }
                    catch (Exception)
                    {
                        XmlObject xo = new XmlObject("DeserializationException");
                        xo.AddAttribute("internal", "Exception");
                        xo.AddTextContent("AbstractTcpLib could not deserialize this data. The error message returned is: " + e.Message);
                        o = xo;
                    }
                }

                return o;
            }
            #endregion

            #region Hostname resolution

            /// <summary>
            /// Returns true with the first local IPv4 address in theaddress; theaddress stays
            /// unchanged when the lookup fails or finds no IPv4 address, and the error text is
            /// dropped.
            /// </summary>
            public static Boolean GetLocalIpAddress(ref IPAddress theaddress)
            {
                string errMsg = "";
                List<IPAddress> theList = new List<IPAddress>();

                Boolean result = GetLocalIpAddress(ref theList, ref errMsg);

                if (!result)
                    return false;
                else if (theList.Count == 0)
                    return false;

                theaddress = theList[0];
                return true;
            }

            /// <summary>
            /// Appends rather than replaces: addresses already in theList stay, and a null list is
            /// replaced by a new one. Only IPv4 addresses are added, and a DNS exception becomes
            /// false with its message in errMsg.
            /// </summary>
            public static Boolean GetLocalIpAddress(ref List<IPAddress> theList, ref string errMsg)
            {
                if (theList == null)
                    theList = new List<IPAddress>();

                try
                {
                    IPHostEntry host;

                    // Get the IP 
                    host = Dns.GetHostEntry(Dns.GetHostName());

                    // add every IP v4 address to the list
                    foreach (IPAddress ip in host.AddressList)
                    {
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                            theList.Add(ip);
                    }
                }
                catch (Exception e)
                {
                    errMsg = e.Message;
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The list is never empty, because ResolveIpAddresses falls back to loopback, but DNS
            /// exceptions from the lookup propagate to the caller.
            /// </summary>
            public static IPAddress ResolveIpAddress(String hostname)
            {
                return ResolveIpAddresses(hostname)[0];
            }

            public static List<IPAddress> ResolveIpAddresses(string strHostName)
            {
                IPAddress[] addresses = null;
                List<IPAddress> addList = new List<IPAddress>();

                // Determine if HostName is DNS name or an IP address
                addresses = Dns.GetHostAddresses(strHostName);

                foreach (IPAddress ip in addresses)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                        addList.Add(ip);
                }

                if (addList.Count == 0)
                    addList.Add(IPAddress.Loopback);

                return addList;
            }
            #endregion

            #region Send and Receive Data

            /// <summary>
            /// Sends control messages as UTF-16 XML text in a byte-array frame with array encoding
            /// on. Compression is set opposite to encryption, and CreatePacket deflates
            /// supplied-option byte arrays exactly when encryption is off, so the flags match the
            /// payload: the option byte is 0x05 encrypted and 0x03 in the clear.
            /// </summary>
            public static Byte[] CreateInternalPacket(XmlObject xml, AesEncryptor encryptor, bool useEncryption)
            {
                Byte[] rawBytes = StringToBytes(xml.ToString(false), true);

                PacketOptions options = new Core.PacketOptions();
                options.dataFormat = Core.PacketOptions.DataFormat.ByteArray;
                options.encryption = (useEncryption) ? Core.PacketOptions.Encryption.Enabled : Core.PacketOptions.Encryption.Disabled;
                options.compression = (useEncryption) ? Core.PacketOptions.Compression.Disabled : Core.PacketOptions.Compression.Enabled;
                options.arrayEncoding = Core.PacketOptions.ArrayEncoding.Enabled;

                Byte[] packet = CreatePacket(rawBytes, encryptor, useEncryption, options);

                return packet;
            }

            /// <summary>
            /// Builds a frame of 4 length bytes, 1 option byte and the payload, the length counting
            /// only the payload: a 32-byte payload gives a 37-byte frame. Byte arrays are framed as
            /// data; anything else is serialized first. With options null, defaults are picked per
            /// kind; encryptor is used only when useEncryption is true and may be null otherwise.
            /// </summary>
            public static Byte[] CreatePacket(Object serializableObject, AesEncryptor encryptor, Boolean useEncryption, PacketOptions options = null)
            {
                Byte[] serializedObject = null, size = null, packet = null;

                if (serializableObject.GetType() == typeof(Byte[]))
                {
                    // Without options a byte array goes out unchanged or encrypted, never
                    // compressed, with array encoding off, so GetPackets hands the receiver the
                    // same bytes; the option byte is 0x0F in the clear and 0x0D encrypted. With
                    // options supplied, the array is encrypted when useEncryption is set and
                    // deflated otherwise, so the compression flag must be Enabled exactly when
                    // encryption is off.
                    if(options == null)
                    {
                        options = new PacketOptions();
                        options.dataFormat = PacketOptions.DataFormat.ByteArray;
                        options.encryption = (useEncryption) ? PacketOptions.Encryption.Enabled : PacketOptions.Encryption.Disabled;
                        options.compression = PacketOptions.Compression.Disabled;
                        options.arrayEncoding = PacketOptions.ArrayEncoding.Disabled;

                        serializedObject = (useEncryption) ? encryptor.Encrypt((Byte[])serializableObject) : (Byte[])serializableObject;
                    }
                    else
                        serializedObject = (useEncryption) ? encryptor.Encrypt((Byte[])serializableObject) : Deflate((Byte[])serializableObject);

                    //get size first
                    size = BitConverter.GetBytes(serializedObject.Length);

                    //set all to 0000 0000
                    packet = new Byte[serializedObject.Length + 5];
                }
                else
                {
                    // Default flags for objects turn compression on only when encryption is off,
                    // giving option byte 0x0A in the clear and 0x0C encrypted.
                    if (options == null)
                    {
                        options = new PacketOptions();
                        options.dataFormat = PacketOptions.DataFormat.SerializedData;
                        options.encryption = (useEncryption) ? PacketOptions.Encryption.Enabled : PacketOptions.Encryption.Disabled;
                        options.compression = (useEncryption) ? PacketOptions.Compression.Disabled : PacketOptions.Compression.Enabled;
                        options.arrayEncoding = PacketOptions.ArrayEncoding.Disabled;
                    }

                    // Compression happens inside Serialize, before encryption, so the receiver
                    // must decrypt first and inflate inside DeSerialize, the order GetPackets
                    // follows.
                    serializedObject = Serialize(serializableObject, options.compression);
                    serializedObject = (useEncryption) ? encryptor.Encrypt(serializedObject) : serializedObject;

                    //get size first
                    size = BitConverter.GetBytes(serializedObject.Length);

                    //set all to 0000 0000
                    packet = new Byte[serializedObject.Length + 5];
                }

                // BitConverter writes in machine byte order, little-endian on common hardware, and
                // GetPackets reads it back with BitConverter.ToInt32, so both ends need the same
                // byte order.
                Array.Copy(size, packet, 4);                                    //set0: length of packet regardless of options used
                packet[4] = options.GetOptionsByte();                           //set1: options packet specifying config (1 byte)
                Array.Copy(serializedObject, 0, packet, 5, serializedObject.Length);   //set2: serialized object

                return packet;
            }

            /// <summary>
            /// Wraps a control message as an ATcpLib element with an internal attribute; GetPackets
            /// sends "disconnected" this way to tell its callback a socket closed. Text content is
            /// added only for a non-empty value.
            /// </summary>
            public static XmlObject GetInternalObj(String msg, String textContentValue = "")
            {
                XmlObject xo = new XmlObject("ATcpLib");
                xo.AddAttribute("internal", msg);
                if (!textContentValue.Equals(""))
                    xo.AddTextContent(textContentValue);

                return xo;
            }

            /// <summary>
            /// Same element as GetInternalObj, with the file bytes added as element content instead
            /// of text.
            /// </summary>
            public static XmlObject GetFileTransferObj(String msg, Byte[] fileBytes)
            {
                XmlObject xo = new XmlObject("ATcpLib");
                xo.AddAttribute("internal", msg);
                xo.content.Add(new KeyValuePair<XmlObjectType, object>(XmlObjectType.Element, fileBytes));

                return xo;
            }

            /// <summary>
            /// Binds each type as it was written, and only the types that sessions exchange: primitives, strings, and
            /// collections and arrays of them, and the types of this library and of the calling program. Any other type
            /// (a delegate, a type of another assembly) is refused, so that data from the network runs no other type's code.
            /// </summary>
            public class SafeBinder : SerializationBinder
            {
                /// <summary>
                /// Assembly of the calling program; its types are allowed alongside this library's,
                /// and TypeConvertor binds every type name into it.
                /// </summary>
                protected Assembly targetAssembly = null;

                public SafeBinder(Assembly targetAssembly)
                {
                    this.targetAssembly = targetAssembly;
                }

                /// <summary>
                /// The assembly-qualified name is rebuilt from the two parts the formatter
                /// supplies, and the lookup does not throw, so an unknown type reaches Allowed as
                /// null and is refused there.
                /// </summary>
                public override Type BindToType(string assemblyName, string typeName)
                {
                    return Allowed(Type.GetType(String.Format("{0}, {1}", typeName, assemblyName), false));
                }

                /// <summary>
                /// Throws SerializationException for a missing or refused type, which stops the
                /// formatter; DeSerialize catches it and tries its next pass.
                /// </summary>
                protected Type Allowed(Type type)
                {
                    if (type == null || !IsAllowed(type))
                        throw new SerializationException("The type " + ((type == null) ? "named in the data" : type.FullName) + " is not one that sessions exchange.");
                    return type;
                }

                /// <summary>
                /// Checks arrays by element type and generics by every type argument before the
                /// type's own assembly, so List&lt;string&gt; passes through string and then the
                /// System.Collections.Generic rule, while Dictionary&lt;string, Action&gt; fails on
                /// Action. A type of this library or of targetAssembly passes whatever its
                /// namespace.
                /// </summary>
                private Boolean IsAllowed(Type type)
                {
                    if (type.IsArray)
                        return IsAllowed(type.GetElementType());
                    if (type.IsGenericType && !type.GetGenericArguments().All(IsAllowed))
                        return false;
                    if (type.Assembly == typeof(Core).Assembly || type.Assembly == targetAssembly)
                        return true;
                    return type.Assembly == typeof(object).Assembly && (type.IsPrimitive || type == typeof(string) || type == typeof(object) || type == typeof(decimal) || type == typeof(DateTime)
                        || type.Namespace == "System.Collections" || type.Namespace == "System.Collections.Generic");
                }
            }

            /// <summary>
            /// Second-pass binder: it ignores the assembly named in the data and looks the type up
            /// in targetAssembly ignoring case, then retries without the first namespace segment,
            /// then with that segment replaced by the first segment of the first type
            /// targetAssembly lists. Whatever it finds still has to pass the SafeBinder rules.
            /// </summary>
            public class TypeConvertor : SafeBinder
            {
                public TypeConvertor(Assembly targetAssembly) : base(targetAssembly)
                {
                }

                public override Type BindToType(string assemblyName, string typeName)
                {
                    Type typeToDeserialize = null;

                    assemblyName = targetAssembly.FullName;

                    typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName), false, true);

                    if (typeToDeserialize == null && typeName.Contains("."))
                    {
                        // "Sender.Models.Msg" becomes "Models.Msg", and if that fails,
                        // "Receiver.Models.Msg" when the first listed type of targetAssembly sits
                        // under a Receiver namespace. Replace removes every occurrence of the
                        // first segment and its dot, not only the leading one.
                        string[] s = Regex.Split(typeName, @"\.");
                        string rootType = s[0] + ".";
                        typeName = typeName.Replace(rootType, "");

                        typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName), false, true);

                        if (typeToDeserialize == null)
                        {
                            try
                            {
                                // GetTypes can throw when some types fail to load; the catch
                                // leaves typeToDeserialize null, which Allowed then refuses.
                                Type[] list = targetAssembly.GetTypes();

                                if (list.Length > 0)
                                {
                                    string[] s2 = Regex.Split(list[0].FullName, @"\.");
                                    string rootType2 = s2[0] + ".";
                                    string newTypeName = rootType2 + typeName;
                                    typeToDeserialize = Type.GetType(String.Format("{0}, {1}", newTypeName, assemblyName), false, true);
                                }
                            }
                            catch (Exception) { }
                        }
                    }

                    return Allowed(typeToDeserialize);
                }
            }

            /// <summary>
            /// Lets the decode delegate hand back the CommData it built through a ref parameter
            /// while its Boolean result says whether a whole packet was decoded.
            /// </summary>
            public class HandleDataObject
            {
                public CommData comm = null;

                public HandleDataObject()
                {
                }
            }

            /// <summary>
            /// Returns true after filling hdo.comm with one complete packet and false when more
            /// bytes are needed; the receive callback calls it in a loop to drain every packet
            /// already buffered.
            /// </summary>
            private delegate Boolean HandleData(ref HandleDataObject hdo);

            /// <summary>
            /// A socket that polls readable with nothing available has been closed by its peer, so
            /// that case reports false, as does any exception such as a disposed socket. The
            /// one-microsecond timeout keeps the check from waiting.
            /// </summary>
            private static Boolean SocketConnected(Socket socket)
            {
                try
                {
                    return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
                }
                catch (Exception)
                {
                    return false;
                }
            }



            /// <summary>
            /// Starts an asynchronous receive loop on socket with its own StateObject: each chunk
            /// is appended to state.dataIn, every complete frame in it becomes a CommData for
            /// callback, and a new receive is posted. For a linked session chunks go to the partner
            /// socket instead. justOne ends the loop after the first delivered packet, and a closed
            /// socket yields a "disconnected" internal message.
            /// </summary>
            public static void GetPackets(Socket socket, Server.ServerDataCallBack callback, bool justOne, Boolean useEncryption, AesEncryptor encryptor, Assembly callingAsmbly, Session session = null, Client client = null)
            {
                //start a new callback and wait for data
                Server.StateObject state = new Server.StateObject();
                state.socket = socket;

                AsyncCallback asyncCallback = null;

                HandleData handleData = null;
                PacketOptions options = null;
                // Decodes in two phases kept in state.expectedPacketSize: while it is negative the
                // 5-byte header is awaited, and once it holds a payload length the payload is
                // awaited. The options closure variable carries the header's flags from the first
                // phase to the second across calls.
                handleData = delegate (ref HandleDataObject hdo)
                {
                    if (state.expectedPacketSize < 0)
                    {
                        // More than 4 bytes means the 4 length bytes and the option byte are both
                        // present, for example 5 bytes of header alone or 5 plus part of a
                        // payload.
                        if (state.dataIn.Length > 4) //read packet byte length
                        {
                            if (state.expectedPacketSize == -1)
                            {
                                state.dataIn.Position = 0;
                                state.dataIn.Read(state.buffer, 0, 4);
                                // The header is read only while expectedPacketSize is -1, the
                                // value it is reset to after each packet. state.buffer serves as
                                // scratch space here because no receive is in progress while this
                                // delegate runs; the next BeginReceive is posted only after the
                                // loop.
                                state.expectedPacketSize = BitConverter.ToInt32(state.buffer, 0);
                                options = new PacketOptions((Byte)state.dataIn.ReadByte());

                                Boolean headerCallStop = true;
                                try
                                {
                                    // After the header is removed the stream holds only payload
                                    // bytes from position 0, which the length test below relies
                                    // on; bytes past the header are copied out and written back at
                                    // the start.
                                    if (state.dataIn.Length == 5)
                                    {
                                        state.dataIn.SetLength(0);              //clear the memory stream
                                        state.dataIn.Position = 0;			//set to beginning of stream
                                    }
                                    else
                                    {
                                        int leng = (int)state.dataIn.Length - 5;
                                        state.dataIn.Read(state.buffer, 0, leng);
                                        state.dataIn.SetLength(0);          //clear the memory stream
                                        state.dataIn.Position = 0;			//set to beginning of stream
                                        state.dataIn.Write(state.buffer, 0, leng); //write the array from the beginning
                                    }
                                }
                                catch(Exception e)
                                {
                                    headerCallStop = false;
                                }

                                if(!headerCallStop)
                                    return false;
                            }
                        }
                    }

                    // The comparison uses >= because the stream can already hold the start of the
                    // next frame behind this payload.
                    if (state.expectedPacketSize > 0)
                    { //do we have an entire packet?
                        if (state.dataIn.Length >= state.expectedPacketSize)
                        {
                            object o = null;
                            Type type = null;

                            //get all packet bytes
                            Byte[] bytesRead = new Byte[state.expectedPacketSize];
                            state.dataIn.Position = 0;
                            state.dataIn.Read(bytesRead, 0, state.expectedPacketSize);

                            //enc compare
                            if (session != null)
                            {
                                // The session's or client's current encryptor replaces the one
                                // passed at start, the client's winning when both are given, so a
                                // key set after the loop began is used for later packets; the
                                // replacement persists in the closure.
                                if (encryptor != session.GetEncryptor())
                                {
                                    encryptor = session.GetEncryptor();
                                }
                            }

                            if (client != null)
                            {
                                if (encryptor != client.GetEncryptor())
                                {
                                    encryptor = client.GetEncryptor();
                                }
                            }

                            //decrypt
                            bytesRead = (useEncryption) ? encryptor.Decrypt(bytesRead) : bytesRead;

                            //unpack packet - if packet type 2(ByteArry) and arrayencoding is on, packet data should be deserialized
                            //to use original object when out of this method
                            if (options.dataFormat == PacketOptions.DataFormat.SerializedData)
                            {
                                // Serialized objects are decoded only for a session or client,
                                // whose calling assembly feeds the binder; otherwise the content
                                // is replaced by a fixed string, serialized so that CommData still
                                // gets bytes matching the object.
                                if (session == null && client == null)
                                {
                                    o = "Illegal serialized object.";
                                    bytesRead = Serialize(o, PacketOptions.Compression.Disabled);
                                }
                                else
                                    o = (bytesRead == null) ? "Encryption Failure" : DeSerialize(bytesRead, ref type, options.compression, (client != null) ? client.callingAssembly : session.callingAssembly);
                            }
                            else
                            {
                                // For byte-array frames a null means decryption failed.
                                // Array-encoded frames are inflated when flagged and parsed as
                                // UTF-16 XML, the first parsed element becoming the object; a
                                // parse failure marks an encryption failure when encryption is on
                                // and leaves null otherwise, which sends the frame to the second
                                // pass below.
                                if (bytesRead != null)
                                {
                                    if (options.arrayEncoding == PacketOptions.ArrayEncoding.Enabled)
                                    {
                                        if (options.compression == PacketOptions.Compression.Enabled)
                                            bytesRead = Inflate(bytesRead);

                                        try
                                        {
                                            o = XmlParser.Parse(BytesToString(bytesRead))[0]; //parse "array" style xml
                                        }
                                        catch (Exception e)
                                        {
                                            //an app can send a byte[] that is not an atcp xml object; encrypted, it did not decrypt to one
                                            o = (useEncryption) ? "Encryption Failure" : null;
                                        }
                                    }
                                    else
                                        o = bytesRead; //byte stream packetized - pass it to app as is
                                }
                                else
                                {
                                    o = "Encryption Failure";
                                }
                            }

                            //add encryption failure check here, if failed, invert encryption and try one more time
                            if (o == null && !useEncryption)
                            {
                                // Second pass for a frame that failed to parse with encryption
                                // off: it may have come encrypted, so it is decrypted with the
                                // current encryptor and decoded again the same way, except that an
                                // XML parse error here is not caught and a failed decryption
                                // becomes "Encryption Failure".
                                bytesRead = encryptor.Decrypt(bytesRead); //decrypt bytes array

                                //unpack packet - if packet type 2(ByteArry) and arrayencoding is on, packet data should be deserialized
                                //to use original object when out of this method
                                if (options.dataFormat == PacketOptions.DataFormat.SerializedData)
                                {
                                    if (session == null && client == null)
                                    {
                                        o = "Illegal serialized object.";
                                        bytesRead = Serialize(o, PacketOptions.Compression.Disabled);
                                    }
                                    else
                                        o = (bytesRead == null) ? "Encryption Failure" : DeSerialize(bytesRead, ref type, options.compression, callingAsmbly);
                                }
                                else
                                {
                                    if (bytesRead != null)
                                    {
                                        if (options.arrayEncoding == PacketOptions.ArrayEncoding.Enabled)
                                        {
                                            if (options.compression == PacketOptions.Compression.Enabled)
                                                bytesRead = Inflate(bytesRead);

                                            o = XmlParser.Parse(BytesToString(bytesRead))[0]; //parse "array" style xml
                                        }
                                        else
                                            o = bytesRead; //byte stream packetized - pass it to app as is
                                    }
                                    else
                                    {
                                        o = "Encryption Failure";
                                    }
                                }

                                // A RegisterSession command that decoded only after decryption
                                // gets EncryptSession="True", recording that its sender encrypts
                                // while this loop runs without encryption.
                                if (o.GetType() == typeof(XmlObject) && ((XmlObject)o).GetAttribute("", "cmd").Equals("RegisterSession"))
                                    ((XmlObject)o).AddAttribute("EncryptSession", "True");
                            }
                            else if(o.GetType() == typeof(String) && ((String)o) == "Encryption Failure" && bytesRead == null)
                                bytesRead = Serialize(o, PacketOptions.Compression.Disabled);

                            //reset delegate for current leftover data
                            if (state.dataIn.Length == state.expectedPacketSize)
                            {
                                state.dataIn.SetLength(0);          //clear the memory stream
                                state.dataIn.Position = 0;			//set to beginning of stream
                            }
                            else
                            {
                                // Read continues from the end of the payload just taken, so the
                                // bytes of following frames move to the front: with 100 bytes
                                // buffered and a 60-byte payload, 40 bytes remain and the next
                                // loop turn reads their header.
                                Byte[] leftover = new Byte[state.dataIn.Length - state.expectedPacketSize];
                                state.dataIn.Read(leftover, 0, leftover.Length);
                                state.dataIn.SetLength(0);          //clear the memory stream
                                state.dataIn.Position = 0;			//set to beginning of stream
                                state.dataIn.Write(leftover, 0, leftover.Length);//write the array from the beginning
                            }


                            //process the data we have received
                            if (options.dataFormat == PacketOptions.DataFormat.SerializedData)
                            {
                                // CommData reads bytesRead.Length, which is why a failed
                                // decryption was replaced above by the serialized failure string.
                                hdo.comm = new CommData(o, ref bytesRead, bytesRead.Length);
                                options = null;
                            }
                            else
                            {
                                // Failure strings get serialized bytes, raw frames hand over the
                                // same array as both bytes and object, and array-encoded frames
                                // keep the decrypted and inflated UTF-16 XML bytes beside the
                                // parsed object.
                                if (o.GetType() == typeof(string) && (string)o == "Encryption Failure")
                                    bytesRead = Serialize(o, PacketOptions.Compression.Disabled);
                                else
                                    if (options.arrayEncoding == PacketOptions.ArrayEncoding.Disabled)
                                        bytesRead = (Byte[])o;

                                hdo.comm = new CommData(o, ref bytesRead, bytesRead.Length);
                                options = null;
                            }

                            //reset flag so that we can get another data packet
                            state.expectedPacketSize = -1;
                            // Returning true with expectedPacketSize back at -1 lets the caller's
                            // while loop read the next header at once if another frame is already
                            // buffered.
                            return true;
                        }
                    }

                    return false;
                };


                // Runs on each completed receive: detects disconnects, relays or buffers the
                // chunk, delivers finished packets and posts the next receive, which keeps the
                // loop going until a disconnect, a failed BeginReceive or justOne ends it.
                asyncCallback = delegate (IAsyncResult ar)
                {
                    int bytesRead = 0;

                    try
                    {
                        bytesRead = socket.EndReceive(ar);
                    }
                    catch (Exception e)
                    {
                        // An EndReceive error on a socket no longer connected is reported as a
                        // disconnect and ends the loop; on a connected socket it is rethrown as a
                        // new Exception carrying only the message.
                        if (!socket.Connected) //remote client closed socket
                        {
                            callback.Invoke(new CommData(GetInternalObj("disconnected", ""), (session != null) ? session.GetSessionId() : ""));
                            try
                            {
                                state.dataIn.Close();
                            }
                            catch (Exception) { }

                            return;						//do return so current object is disposed of
                        }
                        else
                        {
                            //client did not close and ended up here for some other reason...
                            throw new Exception(e.Message);
                        }
                    }

                    // Zero bytes normally means the peer shut down, and the poll confirms it
                    // before ending the loop; if the socket still reads as connected, the empty
                    // chunk passes on and a new receive is posted.
                    if (bytesRead == 0)
                    {
                        //poll to see if there really was a disconnect
                        if (!SocketConnected(socket))
                        {
                            callback.Invoke(new CommData(GetInternalObj("disconnected", ""), (session != null) ? session.GetSessionId() : ""));
                            try
                            {
                                state.dataIn.Close();
                            }
                            catch (Exception) { }

                            return;
                        }
                    }


                    // A linked session relays each chunk to its partner socket as received,
                    // without framing or decoding, so no callback runs for it; send errors are
                    // ignored and the loop continues.
                    if (session != null && session.IsLinked() && session.LinkPartner() != null)
                    {
                        try
                        {
                            session.LinkPartner().Send(state.buffer, 0, bytesRead, SocketFlags.None);
                        }
                        catch (Exception e)
                        {
                            //link partner has closed and async callback is still running
                        }
                    }
                    else
                    {

                        //write data packet to memorystream buffer if no links
                        lock (state.dataHandlerLock)
                        {
                            // One chunk can complete several frames or none, so handleData is
                            // called until it reports no complete frame, all under
                            // dataHandlerLock.
                            state.dataIn.Write(state.buffer, 0, bytesRead);

                            HandleDataObject hdo = new HandleDataObject();

                            while (handleData(ref hdo))
                            {
                                hdo.comm.sessionId = ((session != null) ? session.GetSessionId() : "");
                                callback.Invoke(hdo.comm); //call back to server with the complete packet
                                // Returning here skips the new BeginReceive, so reception on this
                                // socket stops and frames still buffered in this local state are
                                // never delivered.
                                if (justOne) {
                                    return;
                                }
                            }
                        }
                    }

                    //start a new callback and wait for data
                    try
                    {
                        // If posting the next receive fails, the buffer stream is closed and the
                        // loop ends without a disconnect callback, unlike the same failure at
                        // start.
                        socket.BeginReceive(state.buffer, 0, state.buffer.Length, 0, asyncCallback, state);
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            state.dataIn.Close();
                        }
                        catch (Exception) { }
                    }
                };


                // A failure to post the first receive is reported to callback as a disconnect at
                // once.
                try
                {
                    socket.BeginReceive(state.buffer, 0, state.buffer.Length, 0, asyncCallback, state);
                }
                catch (Exception e)
                {
                    callback.Invoke(new CommData(GetInternalObj("disconnected", ""), (session != null) ? session.GetSessionId() : ""));
                    try
                    {
                        state.dataIn.Close();
                    }
                    catch (Exception) { }
                }
            }

            /// <summary>
            /// Same receive loop as the Socket overload, but on a StateObject the caller owns:
            /// decoding reuses state.hdo, frames left buffered after a justOne return stay in the
            /// caller's state, and the socket comes from state.socket.
            /// </summary>
            public static void GetPackets(Server.StateObject state, Server.ServerDataCallBack callback, bool justOne, Boolean useEncryption, AesEncryptor encryptor, Assembly callingAsmbly, Session session = null, Client client = null)
            {
                AsyncCallback asyncCallback = null;

                HandleData handleData = null;
                PacketOptions options = null;
                handleData = delegate (ref HandleDataObject hdo)
                {
                    // Returns false without reading once dataIn reports IsDisposed, so nothing is
                    // decoded from that stream afterwards.
                    if (state.dataIn.IsDisposed)
                        return false;

                    if (state.expectedPacketSize < 0)
                    {
                        if (state.dataIn.Length > 4) //read packet byte length
                        {
                            if (state.expectedPacketSize == -1)
                            {
                                state.dataIn.Position = 0;
                                state.dataIn.Read(state.buffer, 0, 4);
                                state.expectedPacketSize = BitConverter.ToInt32(state.buffer, 0);
                                // ReadByte takes the fifth header byte and leaves Position at 5,
                                // where the compaction below starts copying.
                                options = new PacketOptions((Byte)state.dataIn.ReadByte());

                                if (state.dataIn.Length == 5)
                                {
                                    state.dataIn.SetLength(0);              //clear the memory stream
                                    state.dataIn.Position = 0;			//set to beginning of stream
                                }
                                else
                                {
                                    int leng = (int)state.dataIn.Length - 5;
                                    state.dataIn.Read(state.buffer, 0, leng);
                                    state.dataIn.SetLength(0);          //clear the memory stream
                                    state.dataIn.Position = 0;			//set to beginning of stream
                                    state.dataIn.Write(state.buffer, 0, leng); //write the array from the beginning
                                }
                            }
                        }
                    }

                    if (state.expectedPacketSize > 0)
                    { //do we have an entire packet?
                        if (state.dataIn.Length >= state.expectedPacketSize)
                        {
                            object o = null;
                            Type type = null;

                            //get all packet bytes
                            Byte[] bytesRead = new Byte[state.expectedPacketSize];
                            state.dataIn.Position = 0;
                            state.dataIn.Read(bytesRead, 0, state.expectedPacketSize);

                            //enc compare
                            if (session != null)
                            {
                                if (encryptor != session.GetEncryptor())
                                {
                                    encryptor = session.GetEncryptor();
                                }
                            }

                            if (client != null)
                            {
                                if (encryptor != client.GetEncryptor())
                                {
                                    encryptor = client.GetEncryptor();
                                }
                            }

                            //decrypt
                            bytesRead = (useEncryption) ? encryptor.Decrypt(bytesRead) : bytesRead;

                            //unpack packet - if packet type 2(ByteArry) and arrayencoding is on, packet data should be deserialized
                            //to use original object when out of this method
                            if (options.dataFormat == PacketOptions.DataFormat.SerializedData)
                            {
                                if (session == null && client == null)
                                {
                                    o = "Illegal serialized object.";
                                    bytesRead = Serialize(o, PacketOptions.Compression.Disabled);
                                }
                                else
                                    o = (bytesRead == null) ? "Encryption Failure" : DeSerialize(bytesRead, ref type, options.compression, (client != null) ? client.callingAssembly : session.callingAssembly);
                            }
                            else
                            {
                                if (bytesRead != null)
                                {
                                    if (options.arrayEncoding == PacketOptions.ArrayEncoding.Enabled)
                                    {
                                        if (options.compression == PacketOptions.Compression.Enabled)
                                            bytesRead = Inflate(bytesRead);

                                        try
                                        {
                                            o = XmlParser.Parse(BytesToString(bytesRead))[0]; //parse "array" style xml
                                        }
                                        catch(Exception _e)
                                        {
                                            o = (useEncryption) ? "Encryption Failure" : null;
                                        }
                                    }
                                    else
                                        o = bytesRead; //byte stream packetized - pass it to app as is
                                }
                                else
                                {
                                    o = "Encryption Failure";
                                }
                            }

                            //add encryption failure check here, if failed, invert encryption and try one more time
                            if (o == null && !useEncryption)
                            {
                                bytesRead = encryptor.Decrypt(bytesRead); //decrypt bytes array

                                //unpack packet - if packet type 2(ByteArry) and arrayencoding is on, packet data should be deserialized
                                //to use original object when out of this method
                                if (options.dataFormat == PacketOptions.DataFormat.SerializedData)
                                {
                                    if (session == null && client == null)
                                    {
                                        o = "Illegal serialized object.";
                                        bytesRead = Serialize(o, PacketOptions.Compression.Disabled);
                                    }
                                    else
                                        o = (bytesRead == null) ? "Encryption Failure" : DeSerialize(bytesRead, ref type, options.compression, callingAsmbly);
                                }
                                else
                                {
                                    if (bytesRead != null)
                                    {
                                        if (options.arrayEncoding == PacketOptions.ArrayEncoding.Enabled)
                                        {
                                            if (options.compression == PacketOptions.Compression.Enabled)
                                                bytesRead = Inflate(bytesRead);

                                            o = XmlParser.Parse(BytesToString(bytesRead))[0]; //parse "array" style xml
                                        }
                                        else
                                            o = bytesRead; //byte stream packetized - pass it to app as is
                                    }
                                    else
                                    {
                                        o = "Encryption Failure";
                                    }
                                }

                                if (o.GetType() == typeof(XmlObject) && ((XmlObject)o).GetAttribute("", "cmd").Equals("RegisterSession"))
                                    ((XmlObject)o).AddAttribute("EncryptSession", "True");
                            }
                            else if (o.GetType() == typeof(String) && ((String)o) == "Encryption Failure" && bytesRead == null)
                                bytesRead = Serialize(o, PacketOptions.Compression.Disabled);

                            //reset delegate for current leftover data
                            if (state.dataIn.Length == state.expectedPacketSize)
                            {
                                state.dataIn.SetLength(0);          //clear the memory stream
                                state.dataIn.Position = 0;			//set to beginning of stream
                            }
                            else
                            {
                                Byte[] leftover = new Byte[state.dataIn.Length - state.expectedPacketSize];
                                state.dataIn.Read(leftover, 0, leftover.Length);
                                state.dataIn.SetLength(0);          //clear the memory stream
                                state.dataIn.Position = 0;			//set to beginning of stream
                                state.dataIn.Write(leftover, 0, leftover.Length);//write the array from the beginning
                            }


                            //process the data we have received
                            if (options.dataFormat == PacketOptions.DataFormat.SerializedData)
                            {
                                hdo.comm = new CommData(o, ref bytesRead, bytesRead.Length);
                                options = null;
                            }
                            else
                            {
                                if (o.GetType() == typeof(string) && (string)o == "Encryption Failure")
                                    bytesRead = Serialize(o, PacketOptions.Compression.Disabled);
                                else
                                    if (options.arrayEncoding == PacketOptions.ArrayEncoding.Disabled)
                                    bytesRead = (Byte[])o;

                                hdo.comm = new CommData(o, ref bytesRead, bytesRead.Length);
                                options = null;
                            }

                            //reset flag so that we can get another data packet
                            state.expectedPacketSize = -1;
                            return true;
                        }
                    }

                    return false;
                };


                asyncCallback = delegate (IAsyncResult ar)
                {
                    int bytesRead = 0;

                    try
                    {
                        bytesRead = state.socket.EndReceive(ar);
                    }
                    catch (Exception e)
                    {
                        if (!state.socket.Connected) //remote client closed socket
                        {
                            callback.Invoke(new CommData(GetInternalObj("disconnected", ""), (session != null) ? session.GetSessionId() : ""));
                            try
                            {
                                state.dataIn.Close();
                            }
                            catch (Exception) { }

                            return;						//do return so current object is disposed of
                        }
                        else
                        {
                            //client did not close and ended up here for some other reason...
                            throw new Exception(e.Message);
                        }
                    }

                    if (bytesRead == 0)
                    {
                        //poll to see if there really was a disconnect
                        if (!SocketConnected(state.socket))
                        {
                            callback.Invoke(new CommData(GetInternalObj("disconnected", ""), (session != null) ? session.GetSessionId() : ""));
                            try
                            {
                                state.dataIn.Close();
                            }
                            catch (Exception) { }

                            return;
                        }
                    }


                    if (session != null && session.IsLinked() && session.LinkPartner() != null)
                    {
                        try
                        {
                            session.LinkPartner().Send(state.buffer, 0, bytesRead, SocketFlags.None);
                        }
                        catch (Exception e)
                        {
                            //link partner has closed and async callback is still running
                        }
                    }
                    else
                    {

                        //write data packet to memorystream buffer if no links
                        lock (state.dataHandlerLock)
                        {
                            state.dataIn.Write(state.buffer, 0, bytesRead);

                            //reset to new
                            state.hdo.comm = null;

                            // state.hdo.comm is reset to null before the loop, so afterwards it
                            // holds the last packet delivered, or null when none completed.
                            while (handleData(ref state.hdo))
                            {
                                state.hdo.comm.sessionId = ((session != null) ? session.GetSessionId() : "");
                                callback.Invoke(state.hdo.comm); //call back to server with the complete packet
                                if (justOne)
                                {
                                    return;
                                }
                            }
                        }
                    }

                    //start a new callback and wait for data
                    try
                    {
                        state.socket.BeginReceive(state.buffer, 0, state.buffer.Length, 0, asyncCallback, state);
                    }
                    catch (Exception e)
                    {
                        // Unlike the Socket overload, a failed repost here is reported as a
                        // disconnect before the stream is closed.
                        callback.Invoke(new CommData(GetInternalObj("disconnected", ""), (session != null) ? session.GetSessionId() : ""));
                        try
                        {
                            state.dataIn.Close();
                        }
                        catch (Exception) { }
                    }
                };


                try
                {
                    state.socket.BeginReceive(state.buffer, 0, state.buffer.Length, 0, asyncCallback, state);
                }
                catch (Exception e)
                {
                    callback.Invoke(new CommData(GetInternalObj("disconnected", ""), ((session != null) ? session.GetSessionId() : "")));
                    try
                    {
                        state.dataIn.Close();
                    }
                    catch { }
                }
            }
            #endregion

            #region Other IP address methods
            public static IPAddress GetLocalIpAddress()
            {
                return GetLocalIpAddresses()[0];
            }


            /// <summary>
            /// Same IPv4 filtering and loopback fallback as ResolveIpAddresses, applied to this
            /// host's own name.
            /// </summary>
            public static List<IPAddress> GetLocalIpAddresses()
            {

                string strHostName;
                IPAddress[] addresses;
                List<IPAddress> addList = new List<IPAddress>();

                // Getting Ip address of local machine...
                // First get the host name of local machine.
                strHostName = Dns.GetHostName();

                // Then using host name, get the IP address list..
                addresses = Dns.GetHostAddresses(strHostName);

                foreach (IPAddress ip in addresses)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                        addList.Add(ip);
                }

                if (addList.Count == 0)
                    addList.Add(IPAddress.Loopback);

                return addList;
            }

            /// <summary>
            /// Reports through its result instead of throwing: false with errMsg set when DNS
            /// throws, returns no addresses or no IPv4 address, otherwise true with the first IPv4
            /// address in address.
            /// </summary>
            public static Boolean GetIpAddress(string hostName, out IPAddress address, out string errMsg)
            {
                address = null;
                errMsg = "";

                IPAddress[] addresslist;

		        try
		        {
                    // let DNS sort out ipv4, ipv6 from hostname
                    addresslist = Dns.GetHostAddresses(hostName);
		        }
                catch (Exception e)
		        {
			        errMsg = e.Message;
			        return false;
		        }

                if(addresslist != null)
		        {

		            if(addresslist.Length == 0)
                    {
                        errMsg = "No V4 IP addresses returned.";
                        return false;
                    }

                    //find  first IP v4 address
			        foreach(IPAddress ip in addresslist)
			        {
				        if (ip.AddressFamily == AddressFamily.InterNetwork)
				        {
                            address = ip; break;
				        }
		            }

                    if(address == null)
			        {
                        errMsg = "No V4 IP addresses found.";
				        return false;
			        }

		        }
                else
		        {
		            errMsg = "No V4 IP addresses returned.";
		            return false;
                }

                return true;
            }

            #endregion
        }




        /// <summary>
        /// Windows account helpers: domain membership through the Netapi32 join query, credential
        /// checks and group lookups through AccountManagement, and local account and group changes
        /// through the machine context and the WinNT provider.
        /// </summary>
        public static class UserAuthentication
        {
            /// <summary>
            /// Declarations for the Netapi32 join-information call and the matching release of the
            /// buffer it returns.
            /// </summary>
            internal class Win32
            {
                /// <summary>
                /// CharSet.Unicode selects the wide-character export; domain receives a
                /// system-allocated buffer that must go back through NetApiBufferFree.
                /// </summary>
                [DllImport("Netapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "NetGetJoinInformation")]
                public static extern int NetGetJoinInformation(
                    string server,
                    out IntPtr domain,
                    out NetJoinStatus status);

                [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree")]
                public static extern int NetApiBufferFree(IntPtr Buffer);

                /// <summary>
                /// Values start at 0 in native order, so NetSetupWorkgroupName is 2 and
                /// NetSetupDomainName is 3.
                /// </summary>
                public enum NetJoinStatus { NetSetupUnknownStatus = 0, NetSetupUnjoined, NetSetupWorkgroupName, NetSetupDomainName }

                public const int ErrorSuccess = 0;
            }

            /// <summary>
            /// True only when the join query succeeds and reports a domain; a workgroup machine, an
            /// unjoined one or a failed call gives false. The name buffer is freed whenever one
            /// came back, before the result is checked, since only the status is used.
            /// </summary>
            public static Boolean IsInDomain()
            {
                Win32.NetJoinStatus status = Win32.NetJoinStatus.NetSetupUnknownStatus;
                IntPtr pDomain = IntPtr.Zero;
                int result = Win32.NetGetJoinInformation(null, out pDomain, out status);
                if (pDomain != IntPtr.Zero)
                {
                    Win32.NetApiBufferFree(pDomain);
                }
                if (result == Win32.ErrorSuccess)
                {
                    if (status == Win32.NetJoinStatus.NetSetupDomainName)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Validates against the domain when the machine has joined one and the flag allows it,
            /// otherwise against the local account database; false means the pair did not validate,
            /// while exceptions from creating the context propagate.
            /// </summary>
            public static Boolean IsAuthenticated(string usr, string pwd, Boolean useCurrentDomainIfAvalable = true)
            {
                Boolean success = false;
                ContextType contextType = ContextType.Machine;

                if (useCurrentDomainIfAvalable)
                    contextType = (IsInDomain()) ? ContextType.Domain : ContextType.Machine;

                using (PrincipalContext pc = new PrincipalContext(contextType))
                {
                    success = pc.ValidateCredentials(usr, pwd);
                }

                return success;
            }

            /// <summary>
            /// Gets a list of local groups to which a given user belongs.
            /// </summary>
            /// <example>UserHelper.GetLocalUserGroups("Administrator");</example>
            /// <param name="sUserName">Local user name</param>
            /// <returns></returns>
            public static List<string> GetLocalUserGroups(string sUserName)
            {
                List<string> groups = new List<string>();

                UserPrincipal user = GetUser(sUserName);
                if (user == null)
                    return new List<string>();

                // GetGroups lists the groups the user belongs to directly, as seen from the
                // machine context; an unknown user already returned an empty list above.
                PrincipalSearchResult<Principal> sr = user.GetGroups();

                foreach (var p in sr)
                {
                    groups.Add(p.Name);
                }
                return groups;
            }


            /// <summary>
            /// Gets a local system user object.
            /// </summary>
            /// <param name="sUserName"></param>
            /// <returns></returns>
            private static UserPrincipal GetUser(string sUserName)
            {
                PrincipalContext ctx = GetPrincipalContext();
                // FindByIdentity returns null when no local account matches, which
                // GetLocalUserGroups turns into an empty list.
                UserPrincipal user = UserPrincipal.FindByIdentity(ctx, sUserName);
                return user;
            }

            /// <summary>
            /// Creates a new local system user account.
            /// </summary>
            /// <param name="username"></param>
            /// <param name="password"></param>
            /// <param name="displayName"></param>
            /// <param name="description"></param>
            /// <param name="canChangePwd"></param>
            /// <param name="pwdExpires"></param>
            /// <returns></returns>
            public static Boolean CreateLocalUserAccount(String username, String password, String displayName, String description, Boolean canChangePwd, Boolean pwdExpires, ref String errMsg)
            {
                // Every failure becomes false with the exception message in errMsg. The account is
                // saved before the Users group is looked up, so a failure while adding it there
                // leaves the account created but reports false.
                try
                {
                    //create principal context of current machine and obtain Users group
                    PrincipalContext context = new PrincipalContext(ContextType.Machine);

                    //create the new UserPrincipal object
                    UserPrincipal user = new UserPrincipal(context);

                    user.DisplayName = displayName;
                    user.Name = username;
                    user.Description = description;
                    // canChangePwd is inverted into UserCannotChangePassword, while pwdExpires is
                    // copied unchanged, so true makes the password never expire.
                    user.UserCannotChangePassword = !canChangePwd;
                    user.PasswordNeverExpires = pwdExpires;

                    user.SetPassword(password);
                    user.Save();

                    // Finds the group by the name Users in the machine context; a missing group
                    // gives null, and the Add then throws into the catch.
                    GroupPrincipal group = GroupPrincipal.FindByIdentity(context, "Users");
                    group.Members.Add(user);
                    group.Save();

                    return true;
                }
                catch (Exception e)
                {
                    errMsg = e.Message;
                    return false;
                }
            }

            /// <summary>
            /// Adds a user to a local group.
            /// </summary>
            /// <param name="userName"></param>
            /// <param name="groupName"></param>
            /// <returns></returns>
            public static Boolean AddUserToLocalGroup(String userName, String groupName, ref string errMsg)
            {
                DirectoryEntry AD = null;
                try
                {
                    // Builds a WinNT provider path to the named group on this machine; reading
                    // SchemaClassName binds to it, so a group that does not exist throws there and
                    // the method returns false with the message.
                    string invokeStr = string.Format(CultureInfo.CurrentUICulture, "WinNT://{0}/{1},group", Environment.MachineName, groupName);
                    AD = new DirectoryEntry(invokeStr);

                    // Only an entry whose schema class is group, compared ignoring case, receives
                    // the member; anything else returns false with errMsg left unchanged.
                    if (AD != null && !string.IsNullOrEmpty(AD.SchemaClassName) && string.Compare(AD.SchemaClassName, "group", true, CultureInfo.CurrentUICulture) == 0)
                    {
                        string addMemberStr = string.Format(CultureInfo.CurrentUICulture, "WinNT://{0},user", userName);
                        // The member is given as a WinNT path built from userName; CommitChanges
                        // writes the change, and finally disposes the entry on every path.
                        AD.Invoke("Add", new object[] { addMemberStr });
                        AD.CommitChanges();

                        return true;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    errMsg = e.Message;
                    return false;
                }
                finally
                {
                    if (AD != null)
                        AD.Dispose();
                }
            }

            /// <summary>
            /// Machine context: lookups through it see only local accounts and groups.
            /// </summary>
            private static PrincipalContext GetPrincipalContext()
            {
                PrincipalContext context = new PrincipalContext(ContextType.Machine);
                return context;
            }

            /// <summary>
            /// On a domain machine it obtains a token for the user and checks the role; otherwise
            /// it compares the names of the user's local groups. errMsg is set only when the domain
            /// path throws, while the local path lets lookup errors propagate.
            /// </summary>
            public static Boolean IsInGroup(string user, string group, ref string errMsg)
            {
                //check domain
                string convuser = user;
                // DomainName is this machine's DNS domain, used as the suffix for a bare user
                // name.
                string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName.ToString(); //"Domain"
                string pc     = IPGlobalProperties.GetIPGlobalProperties().HostName; //"Local"

                if (IsInDomain())
                {
                    try
                    {
                        if (user.Contains(@"\"))
                        {
                            convuser = Regex.Split(user, @"\\")[1] + "@" + Regex.Split(user, @"\\")[0];
                        }
                        else
                        {
                            convuser = user + "@" + domain;
                        }

                        // A WindowsIdentity built from a user principal name obtains a token for
                        // that account without its password; any failure, such as an unknown name,
                        // returns false with the message.
                        using (WindowsIdentity wIdentity = new WindowsIdentity(convuser))
                        {
                            WindowsPrincipal wPrincipal = new WindowsPrincipal(wIdentity);

                            return wPrincipal.IsInRole(group);
                        }
                    }
                    catch (Exception e)
                    {
                        errMsg = e.Message;
                        return false;
                    }
                }
                else
                {
                    // Local path: group names are compared after ToLower on both sides, so "users"
                    // matches "Users"; an unknown user yields no groups and false.
                    List<String> eList = GetLocalUserGroups(user);

                    if (eList.Count == 0)
                        return false;

                    foreach (String name in eList)
                    {
                        if (name.ToLower().Equals(group.ToLower()))
                            return true;
                    }

                    return false;
                }
            }
        }
    }
}
