/*
 * Converts a CustomerContext into an encrypted string and back again.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Options;

namespace Talrolor.CommerceApi.Features.Authentication;

public interface ICustomerContextHelper
{
    CustomerContext Decrypt(string encrypted);
    string Encrypt(CustomerContext customerContext);
}
