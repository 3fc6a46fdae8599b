using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

/// <summary>
/// Persists data-protection key XML as one file per key under the data folder's Protection
/// directory; files that fail to parse are deleted on read.
/// </summary>
internal class FileXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _appSettings;
    private readonly ILogger _logger;

    public FileXmlRepository(
        IGlobalAppSettingsSnapshot appSettings,
        ILoggerFactory loggerFactory)
    {
        _appSettings = appSettings;
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var dir = this.InDataDir();

        // A missing directory means no keys yet, so an empty set is returned rather than creating
        // the folder on read.
        if (!dir.Exists)
            return Array.Empty<XElement>();

        return dir
            .EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
            .Select(this.TryParsePath)
            .Where(x => x != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null)
            throw new ArgumentNullException(nameof(element));

        // The name becomes the file name, so only letters, digits and dashes are allowed (data
        // protection names each key key-<guid>); this keeps separators and dots out of the path and
        // the file inside the Protection directory.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(x => char.IsLetter(x) || char.IsDigit(x) || x == '-'))
        {
            throw new InvalidOperationException("Generated secret identifier has invalid name: " + friendlyName +
                                                ". It should contain letters, digits and/or dashes only");
        }

        var dataDir = this.InDataDir();

        if (!dataDir.Exists)
            dataDir.Create();

        var filePath = Path.Combine(dataDir.FullName, friendlyName + ".xml");
        var secret = element.ToByteArray();
        // Overwrites any existing file with the same name.
        File.WriteAllBytes(filePath, secret);

        this._logger.LogInformation("Generated secret with ID " + friendlyName + " and stored it at path " +
                                    filePath);
    }

    private XElement TryParsePath(FileSystemInfo fsi) =>
        this.TryParsePath(fsi.FullName);

    /// <summary>
    /// Returns null for any unreadable file so GetAllElements can filter it out; one bad file never
    /// stops the other keys from loading.
    /// </summary>
    private XElement TryParsePath(string filePath)
    {
        try
        {
            return File.ReadAllBytes(filePath).ToXElement();
        }
        catch (Exception e)
        {
            this._logger.LogError(e, "Unable to delegate distributed credentials secrets file: {FilePath}",
                filePath);

            // Our only source of secrets are files, make sure to delete broken ones to prevent them stay there forever
            File.Delete(filePath);
        }

        return null;
    }

    /// <summary>
    /// Gets directory that is used for storing shared authentication key
    /// </summary>
    private DirectoryInfo InDataDir() => new DirectoryInfo(Path.Combine(this._appSettings.DataDir(), "Protection"));
}
