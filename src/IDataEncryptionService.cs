/*
 * Contract for two-way string encryption plus one-way hashing.
 */
namespace Orion.Services
{
    public interface IDataEncryptionService
    {
        string Encrypt(string plainText);
        string Decrypt(string encryptedText);
        string Hash(string data);
    }
}
