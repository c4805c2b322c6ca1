/*
 * Downloads a PTSet XML program from the region's gateway, caches it on disk (ChaCha20-encrypted
 * when a key is given), and turns that XML into a PTProgram with exercises, notes and queued media
 * downloads. DownloadProgram returns a PTProgramData whose Host and Xml feed ProcessXmlProgram.
 * That method first scans the XML once for the weekday-correction setting, then walks it again
 * with a forward-only reader, filling the program and queueing logo, picture and video files
 * through DownloadService. Version 2.0 printouts get their host replaced by a second probe of the
 * gateway. Finally, exercises that share a link group are merged into their lowest-indexed member.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

using Microsoft.Extensions.Options;

using PTM2.Models;
using PTM2.Services;
using PTM2.Utils;

namespace PTM2.Backends.Bellato;

/// <summary>
/// Instances depend only on the injected HttpClient, settings, download queue and gateway options,
/// all held in readonly fields, so no parsing state is kept between calls.
/// </summary>
public class BellatoApi
{
    private readonly HttpClient _client;
    private readonly SettingsService _settings;
    private readonly DownloadService _downloads;
    private readonly BellatoApiConfig _config;
    public BellatoApi(HttpClient client, SettingsService settings,
        DownloadService downloads, IOptions<BellatoApiConfig> options)
    {
        _client = client;
        _settings = settings;
        _downloads = downloads;

        // Only the Gateways map of this config is used below, looked up by ApiRegion to build
        // request hosts.
        _config = options.Value;
    }

    /// <returns><c>null</c> when file is no longer available</returns>
    public async Task<PTProgramData?> DownloadProgram(ApiRegion region, string guid, string? encryptionKey, CancellationToken cancellationToken)
    {
        // The cache name is the MD5 of the guid plus .dat, kept in a folder named by the guid, so
        // there is one cached file per program guid.
        var cacheFileName = Crypto.HashMd5(guid) + ".dat";
        var programDir = Path.Combine(DownloadService.ContentPath, guid);
        var cacheFile = Path.Combine(programDir, cacheFileName);

        string gateway = _config.Gateways[region];
        // Host is set before either branch so it is returned whether the XML comes from cache or
        // network; it is the base for every link built in ProcessXmlProgram.
        var data = new PTProgramData()
        {
            Guid = guid,
            Host = "https://" + gateway + "/PT_IntegrationService/api/PTSet"
        };

        // A cached copy takes priority and no request is made, so a program that is gone on the
        // server still loads from disk.
        if (File.Exists(cacheFile))
        {
            byte[] content = await File.ReadAllBytesAsync(cacheFile, cancellationToken);
            // The cache was written encrypted when a key was given, so the same key must be passed
            // here to read it back.
            if (!string.IsNullOrWhiteSpace(encryptionKey))
                data.Xml = Crypto.ChaCha20Decrypt(content, encryptionKey);
            else
                data.Xml = Encoding.UTF8.GetString(content);
        }
        else
        {
            // This is the same GetSet query the legacy probe sends, asking for XML output.
            string uri = data.Host + "/GetSet?PrintDataId=" + guid + "&format=application/xml";
            var req = new HttpRequestMessage(HttpMethod.Get, uri);

            // Network exceptions are not caught here and reach the caller, unlike in
            // GetPTLegacyGateway.
            var res = await _client.SendAsync(req, cancellationToken);
            if (!res.IsSuccessStatusCode) // most likely 410 Gone or 422 Unprocessable Entity
                return null;

            // A response with no content type passes this test, because the null-conditional chain
            // gives null and null == false is false; only a present media type without /xml is
            // rejected.
            if (res.Content.Headers.ContentType?.MediaType?.Contains("/xml") == false)
                return null;

            data.Xml = await res.Content.ReadAsStringAsync(cancellationToken);

            // These UTF-8 bytes are what gets written when no key is given.
            byte[] plaintext = Encoding.UTF8.GetBytes(data.Xml);
            byte[] content = !string.IsNullOrEmpty(encryptionKey) ?
                Crypto.ChaCha20Encrypt(data.Xml, encryptionKey) : plaintext;

            // The folder is created first because WriteAllBytesAsync does not create missing
            // directories.
            Directory.CreateDirectory(programDir);
            await File.WriteAllBytesAsync(cacheFile, content, cancellationToken);

            // If cancellation was requested by now, the cache file is deleted so a later call
            // fetches again, but the downloaded data is still returned.
            if (cancellationToken.IsCancellationRequested)
                File.Delete(cacheFile);
        }

        return data;
    }

    /// <summary>
    /// Requests the set again from the region gateway and, on a successful XML reply, rebuilds the
    /// service base URL from the request URI recorded on the response. Any exception is logged and
    /// gives null, as does a non-success or non-XML reply; no cancellation token is passed.
    /// </summary>
    private async Task<string?> GetPTLegacyGateway(ApiRegion region, string guid)
    {
        var gateway = _config.Gateways[region];
        var uri = $"https://{gateway}/PT_IntegrationService/api/PTSet/GetSet?PrintDataId={guid}&format=application/xml";
        var req = new HttpRequestMessage(HttpMethod.Get, uri);

        try
        {
            var res = await _client.SendAsync(req);
            if (res.IsSuccessStatusCode)
                if (res.Content.Headers.ContentType?.MediaType?.Contains("/xml") ?? false)
                {
                    var path = res.RequestMessage?.RequestUri?.AbsolutePath;
                    // Cuts the last path segment, e.g. /PT_IntegrationService/api/PTSet/GetSet
                    // becomes /PT_IntegrationService/api/PTSet, so the result has the same shape
                    // as the Host built in DownloadProgram.
                    path = path?[0..path.LastIndexOf('/')];
                    // The authority comes from the response's request message rather than from the
                    // configured gateway string.
                    return "https://" + res.RequestMessage?.RequestUri?.Authority + path;
                }
        }
        catch (Exception ex)
        {
            DebugUtilities.DebugLog("GetPTLegacyGateway error: " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Returns true when the appSettings entry with key TON.Diary.DiaryLblType has a value other
    /// than 0; a missing section or key gives false.
    /// </summary>
    private async static Task<bool> HasWeekDaysCorrection(string programXml)
    {
        // Whitespace between the entries (indentation, line breaks) is skipped.
        XmlReaderSettings settings = new() { Async = true, IgnoreWhitespace = true };

        using XmlReader reader = XmlReader.Create(new StringReader(programXml), settings);

        // Only the first appSettings element is searched, and the reader then steps through the
        // nodes that follow its start tag.
        if (reader.ReadToFollowing("appSettings"))
        {
            while (await reader.ReadAsync())
            {
                // Scanning stops at the first node not named add, such as the closing appSettings
                // tag, so entries after any other element are not reached.
                if (reader.Name != "add")
                    break;

                reader.MoveToAttribute("key");
                if (reader.Value == "TON.Diary.DiaryLblType")
                {
                    reader.MoveToAttribute("value");
                    // Any value but the exact string 0 counts as enabled, e.g. 1 or 2 gives true.
                    return reader.Value != "0";
                }
            }
        }

        return false;
    }

    /// <summary>Retrieves a <see cref="PTProgram"/> from a <c>PTSet XML</c>.</summary>
    /// <returns>A <see cref="PTProgram"/>; or null for a canceled operation or conversion failure.</returns>
    public async Task<PTProgram?> ProcessXmlProgram(PTProgramData? data, DateTime startDate, ApiRegion region, CancellationToken cancellationToken)
    {
        // Null data, which DownloadProgram returns for an unavailable file, or an already canceled
        // token gives null before any parsing or download queueing.
        if (data == null || cancellationToken.IsCancellationRequested)
            return null;

        var program = new PTProgram()
        {
            Guid = data.Guid ?? "",
            Host = data.Host ?? "",
            Session = data.Session ?? "",
            StartDate = startDate
        };

        // The weekday flag is read in a separate pass over the same XML so it is known before any
        // DATAFIELD is handled, since the main reader is forward-only and cannot look back.
        var startWeekDayOnStartDay = await HasWeekDaysCorrection(data.Xml);
        // The setting is read once per call and only decides whether local video files are queued;
        // video resources are recorded either way.
        var downloadVideos = _settings.Current.UseExerciseVideos;

        // Whitespace is not ignored here, but whitespace nodes match no case in the switches below
        // and are skipped.
        XmlReaderSettings settings = new() { Async = true };

        using XmlReader reader = XmlReader.Create(new StringReader(data.Xml), settings);

        while (await reader.ReadAsync())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    if (reader.Name == "PRINTOUT")
                    {
                        // MoveToAttribute moves the reader onto the named attribute; if the
                        // attribute is absent the position does not change, so Value still belongs
                        // to the node the reader was on.
                        reader.MoveToAttribute("Version");
                        if (reader.Value == "2.0")
                        {
                            DebugUtilities.DebugLog("Received legacy program.");
                            // The probed host replaces the one from DownloadProgram, so logo,
                            // picture and video links built from later elements use it; a failed
                            // probe leaves Host empty.
                            program.Host = await GetPTLegacyGateway(region, program.Guid) ?? "";
                        }
                    }
                    else if (reader.Name == "HEADER")
                    {
                        reader.MoveToAttribute("SetDescription");
                        // Attribute values are HTML-decoded, so encoded entities in titles and
                        // names become plain characters.
                        program.Title = WebUtility.HtmlDecode(reader.Value);
                        reader.MoveToAttribute("ProvidedData");
                        program.Provider = WebUtility.HtmlDecode(reader.Value);
                        reader.MoveToAttribute("ProvidedForData");
                        program.RecipientName = WebUtility.HtmlDecode(reader.Value);
                        reader.MoveToAttribute("OrgTitle");
                        program.OrganizationName = WebUtility.HtmlDecode(reader.Value);
                        reader.MoveToAttribute("LogoFileName");
                        // The remote logo URL is Host plus LogoFileName, while
                        // OrganizationLogoLink holds the local path the queued download writes to,
                        // named after the guid with a _logo suffix.
                        var link = $"{program.Host}/{reader.Value}";
                        var fileName = $"{program.Guid}_logo";
                        program.OrganizationLogoLink = DownloadService.GetImagePath(fileName, program.Guid);
                        _downloads.QueueDownload(link, program.OrganizationLogoLink, cancellationToken);
                    }
                    else if (reader.Name == "SetEntity")
                    {
                        reader.MoveToAttribute("ID");
                        var SetEntityId = reader.Value;
                        reader.MoveToAttribute("LanguageId");
                        program.LangId = reader.Value;
                        var RTL_Codes = "ar,fa,ur,hy,az,jv,ks,kk,ku,ms,ml,ps,pa,sd,so,tk,he,yi,dv,ur";
                        // The flag comes from a substring test against the comma-separated code
                        // list, e.g. LangId he gives true and en gives false.
                        program.RTL_Lang = RTL_Codes.Contains(program.LangId);
                        var InsideSetEntity = true;
                        // Reads on until the SetEntity end tag; only DATAFIELD elements inside it
                        // are examined.
                        while (InsideSetEntity && await reader.ReadAsync())
                        {
                            switch (reader.NodeType)
                            {
                                case XmlNodeType.Element:
                                    if (reader.Name == "DATAFIELD")
                                    {
                                        reader.MoveToAttribute("ID");
                                        var ID = reader.Value;
                                        // The field whose ID is the set ID plus .1, e.g. 12.1 for
                                        // set 12, is only checked for an integer DateTimeUNIX, and
                                        // the parsed value is discarded.
                                        if (SetEntityId + ".1" == ID)
                                        {
                                            reader.MoveToAttribute("DateTimeUNIX");
                                            if (!int.TryParse(reader.Value, out _))
                                                break;
                                        }
                                        else
                                        {
                                            reader.MoveToAttribute("Type");
                                            var Type = reader.Value;
                                            reader.MoveToAttribute("UnitId");
                                            var UnitId = reader.Value;
                                            if (Type == "0.20" && UnitId == "0.21") //Duration(Days)
                                            {
                                                // A NumericValue that is not an integer leaves
                                                // DurationInDays unchanged.
                                                reader.MoveToAttribute("NumericValue");
                                                if (int.TryParse(reader.Value, out int days))
                                                    program.DurationInDays = days;
                                            }
                                        }
                                    }
                                    break;
                                case XmlNodeType.EndElement:
                                    if (reader.Name == "SetEntity")
                                        InsideSetEntity = false;
                                    break;
                            }
                        }
                    }
                    else if (reader.Name == "ENTITY")
                    {
                        // Each ENTITY becomes one PTExercise, which is added to the program only
                        // when the closing ENTITY tag is reached below.
                        PTExercise Exercise = new PTExercise();
                        reader.MoveToAttribute("ID");
                        Exercise.Id = reader.Value;
                        Exercise.Guid = program.Guid;
                        reader.MoveToAttribute("FdNumber");
                        Exercise.FdNumber = reader.Value;
                        // UpdatedAt comes from the first entity whose CreateDateUNIX parses; a
                        // failed parse writes 0, so the next entity is tried.
                        if (program.UpdatedAt == 0)
                        {
                            reader.MoveToAttribute("CreateDateUNIX");
                            long.TryParse(reader.Value, out program.UpdatedAt);
                        }
                        if (reader.MoveToAttribute("LinkGroupId")) // found!
                            Exercise.LinkGroupId = reader.Value;
                        if (reader.MoveToAttribute("LinkGroupIdx") && int.TryParse(reader.Value, out int index)) // found that too!
                            Exercise.LinkGroupIdx = index;
                        var InsideEntity = true;
                        var InsideAltPictures = false;
                        var InsideDataFields = false;
                        // A notes entity adds its TEXT content to program.Notes and never reaches
                        // Exercises; continue returns to the outer read loop, which skips the
                        // remaining nodes of that entity.
                        if (Exercise.FdNumber == "0.1090011") //notes
                        {
                            while (InsideEntity && await reader.ReadAsync())
                            {
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    if (reader.Name == "TEXT")
                                    {
                                        // Steps onto the text node inside TEXT so GetValueAsync
                                        // returns its content.
                                        await reader.ReadAsync();
                                        program.Notes.Add(await reader.GetValueAsync());
                                        InsideEntity = false;
                                    }
                                }
                                // A notes entity without TEXT ends at its closing tag.
                                else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "ENTITY")
                                    InsideEntity = false;
                            }
                            continue;
                        }
                        while (InsideEntity && await reader.ReadAsync())
                        {
                            switch (reader.NodeType)
                            {
                                case XmlNodeType.Element:
                                    if (reader.Name == "NAME")
                                    {
                                        // This uses the same read-then-value step, which leaves
                                        // the reader on the text node, so the element checks below
                                        // do not match it.
                                        await reader.ReadAsync();
                                        Exercise.Title = await reader.GetValueAsync();
                                    }
                                    // Pictures inside ALTERNATIVEPICTURES are skipped; only
                                    // pictures outside that element become images.
                                    if (reader.Name == "ALTERNATIVEPICTURES")
                                    {
                                        InsideAltPictures = true;
                                    }
                                    else if (reader.Name == "PICTURE" && InsideAltPictures == false)
                                    {
                                        ExerciseResource exerciseResource = new ExerciseResource()
                                        { Type = ResourceType.ImageFile };
                                        reader.MoveToAttribute("ID");
                                        var pictureId = reader.Value;
                                        reader.MoveToAttribute("Url");
                                        var link = reader.Value;
                                        // The icon URL appends &Thumbnail=1 to the picture URL,
                                        // and both URLs are queued for download.
                                        var iconLink = $"{program.Host}/{link}&Thumbnail=1";
                                        exerciseResource.IconLink = iconLink;
                                        var resourceLink = $"{program.Host}/{link}";
                                        exerciseResource.ResourceLink = resourceLink;
                                        // ResourceLink is overwritten with the local image path
                                        // while the remote URL stays in resourceLink for the
                                        // queued download; IconLink follows the same
                                        // remote-to-local pattern two lines below.
                                        exerciseResource.ResourceLink = DownloadService.GetImagePath(pictureId, program.Guid);
                                        _downloads.QueueDownload(resourceLink, exerciseResource.ResourceLink, cancellationToken);
                                        exerciseResource.IconLink = DownloadService.GetIconPath(pictureId, program.Guid);
                                        _downloads.QueueDownload(iconLink, exerciseResource.IconLink, cancellationToken);
                                        Exercise.Images.Add(exerciseResource);
                                    }
                                    else if (reader.Name == "VIDEO")
                                    {
                                        reader.MoveToAttribute("Url");
                                        ExerciseResource exerciseResource = new ExerciseResource();
                                        var url = reader.Value;
                                        // Urls starting with http are stored as internet links and
                                        // never downloaded; anything else is treated as a path
                                        // relative to Host.
                                        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                                        {
                                            exerciseResource.Type = ResourceType.InternetUrl;
                                            exerciseResource.IconLink = url;
                                            if (url.Contains("youtube.com", StringComparison.OrdinalIgnoreCase) || url.Contains("youtu.be", StringComparison.OrdinalIgnoreCase) || url.Contains("youtube-nocookie.com", StringComparison.OrdinalIgnoreCase))
                                            {
                                                var match = Regex.Match(url, "^.*((youtu.be\\/)|(v\\/)|(\\/u\\/\\w\\/)|(embed\\/)|(watch\\?))\\??v?=?([^#&?]*).*");
                                                if (match != null)
                                                {
                                                    // Only an 11-character ID is turned into an embed
                                                    // URL on youtube-nocookie.com; otherwise IconLink
                                                    // keeps the original url.
                                                    if (match.Groups[7]?.Length == 11)
                                                        exerciseResource.IconLink = $"https://www.youtube-nocookie.com/embed/{match.Groups[7].Value}?modestbranding=1&playsinline=1&iv_load_policy=3&rel=0";
                                                }
                                            }
                                        }
                                        else
                                        {
                                            var link = $"{program.Host}/{url}";
                                            exerciseResource.Type = ResourceType.VideoFile;
                                            // File is the MD5 of the full remote link plus
                                            // FdNumber and .mp4. ResourceLink keeps the remote
                                            // link, and IconLink holds the local path from
                                            // GetVideoPath that the queued download writes to.
                                            exerciseResource.File = Crypto.HashMd5(link) + Exercise.FdNumber + ".mp4";
                                            exerciseResource.ResourceLink = link;
                                            exerciseResource.IconLink = DownloadService.GetVideoPath(url, program.Guid);
                                            // With exercise videos turned off, the resource is
                                            // still added but its file is not queued.
                                            if (downloadVideos)
                                                _downloads.QueueDownload(exerciseResource.ResourceLink, exerciseResource.IconLink, cancellationToken);
                                        }
                                        Exercise.Videos.Add(exerciseResource);
                                    }
                                    else if (reader.Name == "TEXT")
                                    {
                                        await reader.ReadAsync();
                                        Exercise.Description = await reader.GetValueAsync();
                                    }
                                    else if (reader.Name == "HTMLTEXT")
                                    {
                                        await reader.ReadAsync();
                                        Exercise.HtmlDescription = await reader.GetValueAsync();
                                    }
                                    else if (reader.Name == "DATAFIELD")
                                    {
                                        // DATAFIELD elements outside a DATAFIELDS block are
                                        // ignored.
                                        if (InsideDataFields)
                                        {
                                            reader.MoveToAttribute("ColumnIndex");
                                            var ColumnIndex = reader.Value;
                                            reader.MoveToAttribute("Type");
                                            var Type = reader.Value;
                                            reader.MoveToAttribute("ID");
                                            var ID = reader.Value;
                                            reader.MoveToAttribute("NumericValue");
                                            string? NumericValue = "-1";
                                            // When NumericValue is absent the reader stays on the
                                            // ID attribute, so Value equals ID and NumericValue
                                            // keeps -1; StringValue below uses the same comparison
                                            // with ID.
                                            if (reader.Value != ID)
                                                NumericValue = reader.Value;
                                            reader.MoveToAttribute("StringValue");
                                            string? StringValue = null;
                                            if (reader.Value != ID)
                                                StringValue = reader.Value;
                                            reader.MoveToAttribute("UnitId");
                                            var UnitId = reader.Value;
                                            // ColumnIndex 0 sets the exercise-wide values through
                                            // the setters, and any other column is a per-weekday
                                            // value.
                                            if (ColumnIndex == "0") //default... or everyday
                                            {
                                                if (Type == "0.5") //Duration (Times Per Day)
                                                {
                                                    if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float times))
                                                    {
                                                        // An explicit -1, the -1 left for an absent
                                                        // attribute, and an unparsable value all mean once
                                                        // per day.
                                                        if ((int)times == -1)
                                                            Exercise.SetTimesPerDay(1, UnitId, ID);
                                                        else
                                                            Exercise.SetTimesPerDay((int)times, UnitId, ID);
                                                    }
                                                    else
                                                        Exercise.SetTimesPerDay(1, UnitId, ID);
                                                }
                                                else if (Type == "0.3") //Repeat (Times Per Execution)
                                                {
                                                    // The int cast truncates, e.g. 2.7 becomes 2
                                                    // repeats; an unparsable value gives 0.
                                                    if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float repeat))
                                                        Exercise.SetRepeats((int)repeat, UnitId, ID);
                                                    else
                                                        Exercise.SetRepeats(0, UnitId, ID);
                                                }
                                                else if (Type == "0.11") //Time limit (Seconds per Execution)
                                                {
                                                    if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float time))
                                                        Exercise.SetTimeLimits(time, UnitId, ID);
                                                    else
                                                        Exercise.SetTimeLimits(0, UnitId, ID);
                                                }
                                                else if (Type == "0.4") //Weights (kilograms)
                                                {
                                                    if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float weight))
                                                        Exercise.SetWeights(weight, UnitId, ID);
                                                    else
                                                        Exercise.SetWeights(0, UnitId, ID);
                                                }
                                                else if (Type == "0.2") //Series
                                                {
                                                    if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float series))
                                                        Exercise.SetSeries((int)series, UnitId, ID);
                                                    else
                                                        Exercise.SetSeries(1, UnitId, ID);
                                                }
                                                else if (Type == "0.22") //Times per Week
                                                {
                                                    // An unparsable count falls back to 7 times per
                                                    // week, just as unparsable series fall back to 1.
                                                    if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float times))
                                                        Exercise.SetTimesPerWeek((int)times, UnitId, ID);
                                                    else
                                                        Exercise.SetTimesPerWeek(7, UnitId, ID);
                                                }
                                                else //ALL other Unit Values
                                                {
                                                    // Other types use a number when one is present; the
                                                    // -1 sentinel or an unparsable value falls back to a
                                                    // non-empty StringValue, and with neither nothing is
                                                    // set.
                                                    if (NumericValue != "-1" && float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                                                        Exercise.SetExerciseParameter((int)number, UnitId, ID);
                                                    else if (!string.IsNullOrEmpty(StringValue))
                                                        Exercise.SetStringExerciseParameter(StringValue, UnitId, ID);
                                                }
                                            }
                                            else // weekdays
                                            {
                                                // Any non-zero column marks the exercise as having
                                                // weekday values, even when ColumnIndex does not
                                                // parse as an integer.
                                                Exercise.HasWeekDayValues = true;
                                                if (int.TryParse(ColumnIndex, out int weekDayIndex))
                                                {
                                                    // Columns 1 to 6 map to Monday through Saturday, and
                                                    // 7 maps to Sunday (DayOfWeek 0).
                                                    var weekDay = (DayOfWeek)(weekDayIndex == 7 ? 0 : weekDayIndex);
                                                    if (startWeekDayOnStartDay)
                                                    {
                                                        // With the correction on, columns count from the
                                                        // program start date instead, e.g. a Wednesday start
                                                        // makes column 1 Wednesday and column 7 Tuesday.
                                                        var exerciseDate = program.StartDate + TimeSpan.FromDays(weekDayIndex - 1);
                                                        weekDay = exerciseDate.DayOfWeek;
                                                    }

                                                    // Weekday values are written straight into the
                                                    // per-day dictionaries, and unlike the default
                                                    // column, unparsable values are skipped instead of
                                                    // defaulted.
                                                    if (Type == "0.5") //Duration (Times Per Day)
                                                    {
                                                        if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float times))
                                                        {
                                                            // A -1 leaves that day's times-per-day untouched.
                                                            if ((int)times != -1)
                                                                Exercise.TimesPerDay[weekDay] = (int)times;
                                                        }
                                                    }
                                                    else if (Type == "0.3") //Repeat (Times Per Execution)
                                                    {
                                                        if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float repeat))
                                                            Exercise.RepeatsPerDay[weekDay] = (int)repeat;
                                                    }
                                                    else if (Type == "0.11") //Time limit (Seconds per Execution)
                                                    {
                                                        if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float time))
                                                            Exercise.TimeLimitsPerDay[weekDay] = time;
                                                    }
                                                    else if (Type == "0.4") //Weights (kilograms)
                                                    {
                                                        if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float weight))
                                                            Exercise.WeightsPerDay[weekDay] = weight;
                                                    }
                                                    else if (Type == "0.2") //Series
                                                    {
                                                        if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float series))
                                                            Exercise.SeriesPerDay[weekDay] = (int)series;
                                                    }
                                                    else //ALL other Unit Values
                                                    {
                                                        if (float.TryParse(NumericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                                                            Exercise.SetExerciseWeekDayParameter((int)number, UnitId, ID, weekDay);
                                                        else if (!string.IsNullOrEmpty(StringValue))
                                                            Exercise.SetStringExerciseWeekDayParameter(StringValue, UnitId, ID, weekDay);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (reader.Name == "DATAFIELDS")
                                        InsideDataFields = true;
                                    else if (reader.Name == "MISCATTACHMENT" && reader.MoveToAttribute("Url"))
                                    {
                                        var url = reader.Value;
                                        if (reader.MoveToAttribute("FormatId") && int.TryParse(reader.Value, out int format))
                                        {
                                            var r = new ExerciseResource { ResourceLink = url };
                                            // FormatId 4 becomes an info link and 5 an
                                            // evidence-based link; any other value is logged, and
                                            // break leaves the switch case without adding the
                                            // link.
                                            if (format == 4)
                                                r.Type = ResourceType.InfoLink;
                                            else if (format == 5)
                                                r.Type = ResourceType.EvidenceBasedLink;
                                            else
                                            {
                                                DebugUtilities.DebugLog($"Unknown MISCATTACHMENT FormatType: \"{format}\"");
                                                break;
                                            }
                                            Exercise.Links.Add(r);
                                        }
                                    }
                                    break;
                                case XmlNodeType.EndElement:
                                    // The filled exercise is added and the inner loop ends only at
                                    // the closing ENTITY tag.
                                    if (reader.Name == "ENTITY")
                                    {
                                        program.Exercises.Add(Exercise);
                                        InsideEntity = false;
                                    }
                                    else if (reader.Name == "ALTERNATIVEPICTURES")
                                        InsideAltPictures = false;
                                    else if (reader.Name == "DATAFIELDS")
                                        InsideDataFields = false;
                                    break;
                                case XmlNodeType.Text:
                                    break;
                            }
                        }
                    }
                    break;
                case XmlNodeType.Text:
                    break;
                case XmlNodeType.EndElement:
                    break;
            }
        }

        // Additional Logic
        Dictionary<string, List<PTExercise>> groupedExercises = [];
        // Exercises that have a LinkGroupId are collected per group id, in program order.
        foreach (var ex in program.Exercises)
        {
            if (string.IsNullOrWhiteSpace(ex.LinkGroupId))
                continue; // exercise is not grouped with other exercises

            if (groupedExercises.TryGetValue(ex.LinkGroupId, out var val))
                val.Add(ex);
            else
                groupedExercises.Add(ex.LinkGroupId, [ex]);
        }

        foreach (var groupedExs in groupedExercises.Values)
        {
            // The member with the lowest LinkGroupIdx becomes the head. For example, indices 2, 0
            // and 1 make index 0 the head, followed by 1 and then 2. OrderBy is stable, so equal
            // indices keep program order.
            var exercises = groupedExs.OrderBy(x => x.LinkGroupIdx);
            var linkedExercise = exercises.First();
            // Each other member's videos and images are appended to the head, and the member is
            // kept in LinkedExercises and removed from the top-level list; a one-member group is
            // left unchanged.
            foreach (var exercise in exercises.Skip(1))
            {
                if (exercise.Videos.Count > 0)
                    linkedExercise.Videos.AddRange(exercise.Videos);

                if (exercise.Images.Count > 0)
                    linkedExercise.Images.AddRange(exercise.Images);

                linkedExercise.LinkedExercises.Add(exercise);

                program.Exercises.Remove(exercise);
            }
        }

        return program;
    }
}
