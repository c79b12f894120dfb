/*
 * Application service contract that encrypts and decrypts strings and is marked as a remote
 * service.
 */
using Volo.Abp.Application.Services;
using Volo.Abp;   // <-- needed for IRemoteService

namespace OBSAVIK.Contracts.EncryptionService;

public interface ICredentialEncryptionService : IApplicationService, IRemoteService
{
    string Encrypt(string value);
    string Decrypt(string value);
}
