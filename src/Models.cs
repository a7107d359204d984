/*
 * Plain data holders with public fields and defaults: launcher settings, a file manifest of
 * per-file entries (path, hash, size, keep flag), the tally from checking files against that
 * manifest, and an exception carrying an error code. They hold no logic beyond initial values.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Meltalor
{
    public sealed class SettingsData
    {
        public string ClientPath = "";
        public string ApiUrl = "https://203.0.113.10:18443";
        public string CertificateSha256 = "E06AD1B9EB107D1231B6228CCF75435AFEA08B57E41F643C937B3C0F98F1753B";
        public string Language = "cz";
        public string ServerIp = "203.0.113.10";
        public string WebsitePath = "https://game-portal.example";
        /// <summary>
        /// Archive URL and its hash both start empty, unlike the other URLs.
        /// </summary>
        public string ClientArchiveUrl = "";
        public string ClientArchiveSha256 = "";
        public string DownloadUrl = "https://download.game-portal.example/";
        public string UpdateUrl = "https://manifest.game-portal.example/update.txt";
        public int Channel = 1;
        public int GamePort = 11011;
        public int AuthPort = 11000;
        public bool Motion = true;
    }

    public sealed class ManifestEntry
    {
        public string path = "", sha256 = "";
        public long size;
        public bool keep;
    }

    public sealed class FileManifest
    {
        /// <summary>
        /// A new manifest reports version "local" with an empty creation string and no files.
        /// </summary>
        public string version = "local", created = "";
        public List<ManifestEntry> files = new List<ManifestEntry>();
    }

    public sealed class CheckResult
    {
        public int Checked;
        public List<string> Missing = new List<string>();
        public List<string> Changed = new List<string>();
    }

    public sealed class ApiException : Exception
    {
        public string Code;
        /// <summary>
        /// The code string serves both as the exception message and as the Code field.
        /// </summary>
        public ApiException(string code) : base(code) { Code = code; }
    }
}
