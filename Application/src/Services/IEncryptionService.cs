/*
 * Contract with Encrypt and Decrypt methods, each of which maps one string to another.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Hosting;

namespace Application.Services;

public interface IEncryptionService
{
    string Encrypt(string data);
    string Decrypt(string encryptedData);
}
