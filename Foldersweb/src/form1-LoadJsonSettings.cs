/*
 * Loads the Foldersweb.json settings into the form's fields, applying a default for each missing
 * value. It then reads the selected site's root folder, base URL and ignore list from the sites
 * object. It checks that each external tool exists, and for two tools that its version is new
 * enough. The results are written as a status report into txtSystem. Afterwards, null fields are
 * replaced with empties and zero or negative sitemap limits are reset. The site list is then
 * repopulated unless that is suppressed, and SaveJsonSettings is called when the file is absent.
 */
using System;
using System.Data;
using System.Drawing;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Foldersweb
{
    public partial class form1 : Form
    {
        /// <summary>
        /// When noPopulate is true, or _isPopulating is already set, the closing PopulateSites call
        /// is skipped; everything else still runs.
        /// </summary>
        private void LoadJsonSettings(bool noPopulate = false)
        {
            // A failure outside the per-setting tries lands in the catch below, which clears only
            // the site-specific fields.
            try
            {
                // With no file, an empty object gives null for every key, so the defaults after ??
                // apply. Each setting has its own try, so a mistyped value leaves only that field
                // unchanged.
                dynamic settings = GetJson<dynamic>("Foldersweb.json") ?? new JObject();
                // _sites is read from the file only while it is null, so later calls keep the
                // in-memory sites object instead of rereading it.
                try { if (_sites == null) _sites = settings.sites ?? new JObject(); } catch { }
                try { if (_libreOfficePortablePath == null) _libreOfficePortablePath = settings.libreoffice_portable_path ?? settings.libreOfficePortablePath ?? null; } catch { }
                // Unlike the path fields, this and the numeric and flag settings below are
                // overwritten on every call.
                try { _libreOfficeSingleInstance = settings.libreoffice_single_instance ?? settings.libreOfficeSingleInstance ?? true; } catch { }
                // These tool paths get no empty-string default at the end, so while the file lacks
                // them they stay null and are looked up again on each call.
                try { if (_ffmpegPath == null) _ffmpegPath = settings.ffmpeg_path ?? null; } catch { }
                try { if (_pdftohtmlPath == null) _pdftohtmlPath = settings.pdftohtml_path ?? null; } catch { }
                try { if (_aiToPngPath == null) _aiToPngPath = settings.aitopng_path ?? null; } catch { }
                try { if (_javaPath == null) _javaPath = settings.java_path ?? null; } catch { }
                try { if (_htmlCompressorCommandLine == null) _htmlCompressorCommandLine = settings.html_compressor ?? null; } catch { }
                try { if (_pythonPath == null) _pythonPath = settings.python_path ?? null; } catch { }
                // A value that can't be converted leaves the previous number; zero or negatives
                // are corrected after the try.
                try { _maxSitemapSizeMb = settings.max_sitemap_size_mb ?? 10; } catch { }
                try { _maxUrlsPerSitemap = settings.max_urls_per_sitemap ?? 50000; } catch { }
                try { _maxSitemapsPerSite = settings.max_sitemaps_per_site ?? 50000; } catch { }
                try { _maxThreads = settings.max_threads ?? 10; } catch { }
                try { _threadAutoKillTTLMinutes = settings.thread_ttl ?? 5; } catch { }
                try { _threadNoReportTTLMinutes = settings.thread_noreport_ttl ?? 60; } catch { }
                try { _autoRestart = settings.auto_restart ?? true; } catch { }
                // A key that is missing or not an array gives an empty array through the
                // null-conditional chain.
                try { _fileTypePriority = (settings.filetype_priority as JArray)?.Select(token => (string)token).ToArray() ?? Array.Empty<string>(); } catch { }
                try { _fastIndexMode = settings.fast_index_mode ?? false; } catch { }
                try { _twoPassMode = settings.two_pass_mode ?? false; } catch { }
                try { _debugMode = settings.debug_mode ?? false; } catch { }
                try { _logLength = settings.log_length ?? 10000; } catch { }
                // Runs only with a site name selected and a matching entry in _sites; otherwise
                // root, base URL and ignore list keep their current values.
                if (!string.IsNullOrWhiteSpace(_siteName) && _sites[_siteName] != null)
                {
                    // The field and its text box are set together so the form shows what will be
                    // used.
                    try { _root = ((dynamic)_sites)[_siteName].root_folder; txtRoot.Text = _root; } catch { }
                    try { _baseUrl = ((dynamic)_sites)[_siteName].base_url; txtBaseURL.Text = _baseUrl; } catch { }
                    try
                    {
                        // ignore_files is preferred, with ignoreFiles as the fallback key.
                        object? ignoreValue = ((dynamic)_sites)[_siteName].ignore_files ?? ((dynamic)_sites)[_siteName].ignoreFiles;
                        // A value that isn't a JSON array becomes an empty list rather than
                        // failing.
                        _ignoreFiles = (ignoreValue as JArray)?.Select(token => (string)token).ToArray() ?? Array.Empty<string>();
                    }
                    catch { }
                }
                // Adds the program's own working files and temp patterns to the site's list.
                // Distinct drops repeats, so a site that already lists desktop.ini ends up with
                // one entry.
                _effectiveIgnoreFiles = _ignoreFiles
                    .Append("_content.html")
                    .Append("_header.html")
                    .Append("_footer.html")
                    .Append("desktop.ini")
                    .Append("e_sqlite3.dll")
                    .Append("index.html")
                    .Append("index.log")
                    .Append("Foldersweb.db")
                    .Append("Foldersweb.db-shm")
                    .Append("Foldersweb.db-wal")
                    .Append("Foldersweb.dll")
                    .Append("Foldersweb.json")
                    .Append("Foldersweb.runtimeconfig.json")
                    .Append("*.cache")
                    .Append("*.tmp")
                    .Distinct()
                    .ToArray();
                // Takes everything up to the first .jar and strips quotes. For example,
                // "\"C:\\t\\hc.jar\" --type html" yields C:\t\hc.jar. With no match, the group
                // value is an empty string.
                var htmlCompressorJarPath = Regex.Match(_htmlCompressorCommandLine ?? string.Empty, "^(.+?\\.jar)")?.Groups[1]?.Value?.Replace("\"", "");
                // yuicompressor.jar is expected beside the compressor jar. If no directory is
                // obtained, this is just "yuicompressor.jar", relative to the current directory.
                var yuiJarPath = Path.Combine(TryCodeBlock(() => Path.GetDirectoryName(_htmlCompressorCommandLine ?? string.Empty)) ?? string.Empty, "yuicompressor.jar");
                // These flags feed the report below. AiToPng and PdfToHtml run the executable with
                // -v and require a parsed version of at least 1.0.6.0. CanCompressHtml needs Java,
                // the compressor jar and the YUI jar all present.
                _settingValid = new
                {
                    AiToPng = TryCodeBlock(() => !string.IsNullOrWhiteSpace(_aiToPngPath) && File.Exists(Path.Combine(_aiToPngPath!, "AiToPng.exe")) && new Version(ExecuteCommandLine(Path.Combine(_aiToPngPath!, "AiToPng.exe"), "-v").Trim()).CompareTo(new Version("1.0.6.0")) >= 0),
                    PdfToHtml = TryCodeBlock(() => !string.IsNullOrWhiteSpace(_pdftohtmlPath) && File.Exists(Path.Combine(_pdftohtmlPath!, "PdfToHtml.exe")) && new Version(ExecuteCommandLine(Path.Combine(_pdftohtmlPath!, "PdfToHtml.exe"), "-v").Trim()).CompareTo(new Version("1.0.6.0")) >= 0),
                    CanCompressHtml = !string.IsNullOrWhiteSpace(_javaPath) && File.Exists(_javaPath) && !string.IsNullOrWhiteSpace(_htmlCompressorCommandLine) && File.Exists(htmlCompressorJarPath) && !string.IsNullOrWhiteSpace(htmlCompressorJarPath) && File.Exists(yuiJarPath),
                    HtmlCompressor = !string.IsNullOrWhiteSpace(_htmlCompressorCommandLine) && File.Exists(htmlCompressorJarPath),
                    Java = !string.IsNullOrWhiteSpace(_javaPath) && File.Exists(_javaPath),
                    YuiCompressor = !string.IsNullOrWhiteSpace(htmlCompressorJarPath) && File.Exists(yuiJarPath),
                    Ffmpeg = !string.IsNullOrWhiteSpace(_ffmpegPath) && File.Exists(Path.Combine(_ffmpegPath!, "ffmpeg.exe")) && File.Exists(Path.Combine(_ffmpegPath!, "ffprobe.exe")),
                    LibreOfficePortable = !string.IsNullOrWhiteSpace(_libreOfficePortablePath) && File.Exists(Path.Combine(_libreOfficePortablePath!, "LibreOfficeWriterPortable.exe")),
                    Python = !string.IsNullOrWhiteSpace(_pythonPath) && File.Exists(_pythonPath),
                    PythonDependencies = !string.IsNullOrWhiteSpace(_pythonPath) && File.Exists(_pythonPath) && Privoza.Helpers.CodeBlocks.Try(() =>
                    {
                        // The inline script imports fontTools and brotli, so a zero exit code
                        // means both modules loaded.
                        using var p = StartProcess(null, _pythonPath!, "-c \"import fontTools, brotli; print('fonttools and brotli are installed');\"");
                        // Waiting is needed before ExitCode can be read, since reading it on a
                        // running process throws.
                        try { p.WaitForExit(); } catch (Exception) { }
                        return p.ExitCode == 0;
                    })
                };
                // Each tool gets a Valid/Invalid line plus its path or "Empty path". YUI shows its
                // path only when valid, otherwise a hint; the pip hint appears only when the
                // Python dependencies check failed.
                txtSystem.Text =
                    $"File Type Priority: {string.Join(" ", _fileTypePriority)}{Environment.NewLine}" +
                    $"{Environment.NewLine}LibreOfficePortable: {(_settingValid!.LibreOfficePortable ? "Valid" : "Invalid")}{Environment.NewLine}{(!string.IsNullOrWhiteSpace(_libreOfficePortablePath) ? _libreOfficePortablePath : "Empty path")}{Environment.NewLine}{Environment.NewLine}LibreOffice single instance: {(_libreOfficeSingleInstance ? "Yes" : "No")}{Environment.NewLine}{Environment.NewLine}Ffmpeg: {(_settingValid!.Ffmpeg ? "Valid" : "Invalid")}{Environment.NewLine}{(!string.IsNullOrWhiteSpace(_ffmpegPath) ? _ffmpegPath : "Empty path")}{Environment.NewLine}{Environment.NewLine}PdfToHtml: {(_settingValid!.PdfToHtml ? "Valid" : "Invalid path or outdated version")}{Environment.NewLine}{(!string.IsNullOrWhiteSpace(_pdftohtmlPath) ? _pdftohtmlPath : "Empty path")}{Environment.NewLine}{Environment.NewLine}AiToPng: {(_settingValid!.AiToPng ? "Valid" : "Invalid path or outdated version")}{Environment.NewLine}{(!string.IsNullOrWhiteSpace(_aiToPngPath) ? _aiToPngPath : "Empty path")}{Environment.NewLine}{Environment.NewLine}Java: {(_settingValid!.Java ? "Valid" : "Invalid")}{Environment.NewLine}{(!string.IsNullOrWhiteSpace(_javaPath) ? _javaPath : "Empty path")}{Environment.NewLine}{Environment.NewLine}HTML Compressor: {(_settingValid!.HtmlCompressor ? "Valid" : "Invalid")}{Environment.NewLine}{(!string.IsNullOrWhiteSpace(_htmlCompressorCommandLine) ? _htmlCompressorCommandLine : "Empty")}{Environment.NewLine}{Environment.NewLine}YUI Compressor: {(_settingValid!.YuiCompressor ? "Valid" : "Invalid")}{Environment.NewLine}{(_settingValid!.YuiCompressor ? yuiJarPath : "Put yuicompressor.jar in same folder as HtmlCompressor.jar")}{Environment.NewLine}{Environment.NewLine}Python: {(_settingValid!.Python ? "Valid" : "Invalid")}{Environment.NewLine}{(!string.IsNullOrWhiteSpace(_pythonPath) ? _pythonPath : "Empty path")}{Environment.NewLine}{Environment.NewLine}Python dependencies: {(_settingValid!.PythonDependencies ? "Valid" : "Invalid")}{Environment.NewLine}{(!_settingValid!.PythonDependencies ? "Run: python.exe -m pip install brotli flask fonttools" + Environment.NewLine : "")}{Environment.NewLine}Max Sitemap Size (MB): {_maxSitemapSizeMb}{Environment.NewLine}{Environment.NewLine}Max URLs per sitemap: {_maxUrlsPerSitemap}{Environment.NewLine}{Environment.NewLine}Max sitemaps per site: {_maxSitemapsPerSite}{Environment.NewLine}{Environment.NewLine}Max threads: {_maxThreads}{Environment.NewLine}{Environment.NewLine}Thread auto kill time-to-live minutes: {_threadAutoKillTTLMinutes}{Environment.NewLine}{Environment.NewLine}Thread no-report time-to-live minutes: {_threadNoReportTTLMinutes}{Environment.NewLine}{Environment.NewLine}Auto restart: {(_autoRestart ? "Yes" : "No")}{Environment.NewLine}{Environment.NewLine}Fast index mode: {(_fastIndexMode ? "Yes" : "No")}{Environment.NewLine}{Environment.NewLine}Two-pass generate mode: {(_twoPassMode ? "Yes" : "No")}{Environment.NewLine}{Environment.NewLine}Debug mode: {(_debugMode ? "Yes" : "No")}{Environment.NewLine}{Environment.NewLine}Log length: {_logLength}{Environment.NewLine}";
            }
            catch
            {
                // Only site-related state and its text boxes are cleared here; any tool settings
                // assigned before the failure are kept.
                _root = string.Empty;
                _baseUrl = string.Empty;
                _ignoreFiles = Array.Empty<string>();
                _effectiveIgnoreFiles = Array.Empty<string>();
                txtRoot.Text = string.Empty;
                txtBaseURL.Text = string.Empty;
            }
            // From here on each field is non-null whether the try completed or not.
            if (_sites == null)
                _sites = new JObject();
            if (_root == null)
                _root = string.Empty;
            if (_baseUrl == null)
                _baseUrl = string.Empty;
            if (_ignoreFiles == null)
                _ignoreFiles = Array.Empty<string>();
            if (_effectiveIgnoreFiles == null)
                _effectiveIgnoreFiles = Array.Empty<string>();
            if (_libreOfficePortablePath == null)
                _libreOfficePortablePath = string.Empty;
            // Only the three sitemap limits are clamped; for example max_sitemap_size_mb set to 0
            // becomes 10, while max_threads of 0 is left as is.
            if (_maxSitemapSizeMb <= 0)
                _maxSitemapSizeMb = 10;
            if (_maxUrlsPerSitemap <= 0)
                _maxUrlsPerSitemap = 50000;
            if (_maxSitemapsPerSite <= 0)
                _maxSitemapsPerSite = 50000;
            // Runs after all defaults are set, so PopulateSites sees the final values.
            if (!_isPopulating && !noPopulate)
                PopulateSites();
            // Checked last, so the call sees every setting loaded and defaulted above.
            if (!File.Exists("Foldersweb.json"))
                SaveJsonSettings(true);
        }
    }
}
