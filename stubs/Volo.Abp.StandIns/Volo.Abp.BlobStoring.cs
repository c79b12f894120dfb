// Stand-in for ABP's Volo.Abp.BlobStoring and Volo.Abp.BlobStoring.FileSystem packages (not served
// here): blob containers kept as files, one folder per container type, under the setting
// BlobStoring:FileSystem:BasePath (default: a "blobs" folder in the temp path). Not ABP itself.

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.BlobStoring
{
    public interface IBlobContainer
    {
        Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default);
        Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default);
        Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default);
        Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default);
    }

    public interface IBlobContainer<TContainer> : IBlobContainer where TContainer : class
    {
    }

    public class BlobAlreadyExistsException(string message) : AbpException(message);

    public class FileSystemBlobContainer<TContainer>(IConfiguration configuration) : IBlobContainer<TContainer> where TContainer : class
    {
        /// <summary>
        /// The folder is named by the container type's short Name, with no tenant level; ABP names
        /// a container by its BlobContainerName attribute or, failing that, the type's full name.
        /// </summary>
        protected virtual string GetPath(string name) => Path.Combine(
            configuration["BlobStoring:FileSystem:BasePath"] ?? Path.Combine(Path.GetTempPath(), "blobs"),
            typeof(TContainer).Name,
            name);

        public virtual async Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default)
        {
            var path = GetPath(name);
            if (!overrideExisting && File.Exists(path))
            {
                throw new BlobAlreadyExistsException($"BLOB '{name}' already exists in the container '{typeof(TContainer).Name}'!");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var file = File.Create(path);
            await stream.CopyToAsync(file, cancellationToken);
        }

        public virtual async Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default)
        {
            var path = GetPath(name);
            return File.Exists(path)
                ? new MemoryStream(await File.ReadAllBytesAsync(path, cancellationToken))
                : throw new AbpException($"Could not find the requested BLOB '{name}' in the container '{typeof(TContainer).Name}'!");
        }

        public virtual Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default)
        {
            var path = GetPath(name);
            if (!File.Exists(path))
            {
                return Task.FromResult(false);
            }

            File.Delete(path);
            return Task.FromResult(true);
        }

        public virtual Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default) =>
            Task.FromResult(File.Exists(GetPath(name)));
    }

    public class AbpBlobStoringModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddTransient(typeof(IBlobContainer<>), typeof(FileSystemBlobContainer<>));
        }
    }
}
