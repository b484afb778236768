/*
 * Reads plotter, plot style and paper lists from PlotSettingsValidator, and chooses a PDF plotter
 * or a paper for a frame format. Each query builds a temporary PlotSettings in a using block, sets
 * the plotter where needed and refreshes the lists before reading them. GetBestMediaName is the
 * main paper lookup: it tries canonical names from FormatConstants, then names containing the
 * format, then sizes read from the API through FindMediaByActualSize. FindClosestMediaSize works
 * from sizes written in the media names. The class keeps no state, and most methods catch errors
 * and return a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FindFramesPlugin.Services
{
    public class PlotterService
    {
        /// <summary>
        /// On failure, "None" is appended after any devices already collected, so an error never
        /// yields an empty list.
        /// </summary>
        public List<string> GetAvailablePlotters()
        {
            var plotters = new List<string>();
            try
            {
                var psv = PlotSettingsValidator.Current;
                using (var ps = new PlotSettings(true))
                {
                    psv.RefreshLists(ps);
                    foreach (var plotter in psv.GetPlotDeviceList())
                    {
                        plotters.Add(plotter);
                    }
                }
            }
            catch 
            {
                plotters.Add("None");
            }
            return plotters;
        }
        
        /// <summary>
        /// Tries, in order: the listed names exactly (case-insensitive), then any device with both
        /// DWG and PDF in its name, then AutoCAD and PDF, then PDF but not PDF24, then any PDF.
        /// Within each step the first device in list order wins. Returns "None" when nothing
        /// matches, including for an empty list.
        /// </summary>
        public string FindBestPdfPlotter(List<string> plotters)
        {
            string[] preferredPdfPlotters = new string[]
            {
                "DWG To PDF.pc3",
                "DWG ToPDF.pc3",
                "AutoCAD PDF (General Documentation).pc3",
                "AutoCAD PDF (High Quality Print).pc3",
                "AutoCAD PDF (Smallest File).pc3",
                "AutoCAD PDF (Web and Mobile).pc3"
            };
            
            foreach (var preferred in preferredPdfPlotters)
            {
                var found = plotters.FirstOrDefault(p => 
                    string.Equals(p, preferred, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(found))
                    return found;
            }
            
            var dwgToPdf = plotters.FirstOrDefault(p => 
                p.IndexOf("DWG", StringComparison.OrdinalIgnoreCase) >= 0 && 
                p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!string.IsNullOrEmpty(dwgToPdf))
                return dwgToPdf;
            
            var autocadPdf = plotters.FirstOrDefault(p => 
                p.IndexOf("AutoCAD", StringComparison.OrdinalIgnoreCase) >= 0 && 
                p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!string.IsNullOrEmpty(autocadPdf))
                return autocadPdf;
            
            var anyPdf = plotters.FirstOrDefault(p => 
                p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0 && 
                p.IndexOf("PDF24", StringComparison.OrdinalIgnoreCase) < 0);
            if (!string.IsNullOrEmpty(anyPdf))
                return anyPdf;
            
            var anyPdfIncludingPdf24 = plotters.FirstOrDefault(p => 
                p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!string.IsNullOrEmpty(anyPdfIncludingPdf24))
                return anyPdfIncludingPdf24;
            
            return "None";
        }
        
        /// <summary>
        /// If the list can't be read, three common .ctb names are added after any already
        /// collected.
        /// </summary>
        public List<string> GetAvailableStyleSheets()
        {
            var sheets = new List<string>();
            try
            {
                var psv = PlotSettingsValidator.Current;
                using (var ps = new PlotSettings(true))
                {
                    psv.RefreshLists(ps);
                    foreach (var sheet in psv.GetPlotStyleSheetList())
                    {
                        sheets.Add(sheet);
                    }
                }
            }
            catch
            {
                sheets.Add("monochrome.ctb");
                sheets.Add("acad.ctb");
                sheets.Add("grayscale.ctb");
            }
            return sheets;
        }
        
        /// <summary>
        /// Returns the plotter's media names, or an empty or partial list if setting the plotter or
        /// reading the list fails.
        /// </summary>
        public List<string> GetAvailableMediaNames(string plotterName)
        {
            var mediaNames = new List<string>();
            try
            {
                var psv = PlotSettingsValidator.Current;
                using (var ps = new PlotSettings(true))
                {
                    psv.SetPlotConfigurationName(ps, plotterName, null);
                    psv.RefreshLists(ps);
                    foreach (var media in psv.GetCanonicalMediaNameList(ps))
                    {
                        mediaNames.Add(media);
                    }
                }
            }
            catch { }
            return mediaNames;
        }

        /// <summary>
        /// Uses sizes written in the names, not the API. The first pair of "number, then x, × or
        /// underscore, then number" is read, so "ISO_full_bleed_A3_(420.00_x_297.00_MM)" gives 420
        /// and 297. The score is the summed difference of both sides in the better orientation. The
        /// lowest score wins, and the earlier name is kept on ties. Only a total of 5 or less is
        /// accepted, in whatever unit the name uses, and names without such a pair are ignored.
        /// </summary>
        public string FindClosestMediaSize(List<string> availableMedia, double targetWidth, double targetHeight)
        {
            string result = null;
            double minDiff = double.MaxValue;
            
            foreach (var media in availableMedia)
            {
                var match = System.Text.RegularExpressions.Regex.Match(
                    media, @"(\d+(?:\.\d+)?)[\s_]*[x×_][\s_]*(\d+(?:\.\d+)?)", 
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                
                if (match.Success)
                {
                    double w, h;
                    // The invariant culture makes "420.00" parse the same under any system locale.
                    if (double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Any, 
                        System.Globalization.CultureInfo.InvariantCulture, out w) &&
                        double.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.Any, 
                        System.Globalization.CultureInfo.InvariantCulture, out h))
                    {
                        double diff1 = Math.Abs(w - targetWidth) + Math.Abs(h - targetHeight);
                        double diff2 = Math.Abs(w - targetHeight) + Math.Abs(h - targetWidth);
                        double diff = Math.Min(diff1, diff2);
                        if (diff < minDiff)
                        {
                            minDiff = diff;
                            result = media;
                        }
                    }
                }
            }
            
            return minDiff <= 5 ? result : null;
        }
        
        /// <summary>
        /// Ищет бумагу по фактическому размеру (в мм), читая реальные размеры via API.
        /// </summary>
        public string FindMediaByActualSize(string plotterName, double targetWidth, double targetHeight, double tolerance = 5.0)
        {
            string result = null;
            double minDiff = double.MaxValue;
            
            try
            {
                // Sets each media in turn on a temporary PlotSettings for the plotter and reads
                // back its PlotPaperSize, so the score uses the sizes the plotter reports rather
                // than the name text. Media that fail to apply are skipped. Scoring works as in
                // FindClosestMediaSize, with tolerance as the limit.
                var psv = PlotSettingsValidator.Current;
                using (var ps = new PlotSettings(true))
                {
                    psv.SetPlotConfigurationName(ps, plotterName, null);
                    psv.RefreshLists(ps);
                    
                    try
                    {
                        psv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
                    }
                    catch { }
                    
                    foreach (var mediaName in psv.GetCanonicalMediaNameList(ps))
                    {
                        try
                        {
                            psv.SetCanonicalMediaName(ps, mediaName);
                            Point2d size = ps.PlotPaperSize;
                            double w = size.X;
                            double h = size.Y;
                            double diff1 = Math.Abs(w - targetWidth) + Math.Abs(h - targetHeight);
                            double diff2 = Math.Abs(w - targetHeight) + Math.Abs(h - targetWidth);
                            double diff = Math.Min(diff1, diff2);
                            
                            if (diff < minDiff)
                            {
                                minDiff = diff;
                                result = mediaName;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            
            return minDiff <= tolerance ? result : null;
        }
        
        /// <summary>
        /// Returns null when nothing suitable is found or when any step throws, including for a
        /// null formatName.
        /// </summary>
        public string GetBestMediaName(PlotSettings plotSettings, string formatName, PlotSettingsValidator psv)
        {
            try
            {
                var availableMedia = psv.GetCanonicalMediaNameList(plotSettings)
                    .Cast<string>().ToList();
                
                // Для пользовательских форматов (WxH) — ищем совпадение по размеру
                if (formatName.Contains("x"))
                {
                    // A format name containing a lower-case "x" takes only this path. It succeeds
                    // only if the name is a StandardFormats key, first trying the API size match
                    // and then user-defined media whose names carry a close size. Otherwise null
                    // is returned without trying the named-format steps below.
                    if (Constants.FormatConstants.StandardFormats.TryGetValue(formatName, out Point2d targetSize))
                    {
                        string plotter = plotSettings.PlotConfigurationName;
                        if (!string.IsNullOrEmpty(plotter))
                        {
                            string mediaBySize = FindMediaByActualSize(plotter, targetSize.X, targetSize.Y);
                            if (!string.IsNullOrEmpty(mediaBySize))
                                return mediaBySize;
                        }
                        
                        // Ищем среди пользовательских бумаг
                        var userDefinedMedia = availableMedia.Where(m => 
                            m.IndexOf("UserDefinedMetric", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            m.IndexOf("UserDefined", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            m.IndexOf("Custom", StringComparison.OrdinalIgnoreCase) >= 0
                        ).ToList();
                        
                        string closestMedia = FindClosestMediaSize(userDefinedMedia, targetSize.X, targetSize.Y);
                        if (!string.IsNullOrEmpty(closestMedia))
                            return closestMedia;
                    }
                    return null;
                }
                
                // Для стандартных форматов (A0..A4) — через AutoCAD media name
                if (Constants.FormatConstants.FormatToCanonicalName.TryGetValue(formatName, out string fullBleedName))
                {
                    // Tries the exact canonical name first, then any full_bleed media that names
                    // the format as a whole token.
                    string mediaName = availableMedia.FirstOrDefault(m => 
                        string.Equals(m, fullBleedName, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(mediaName))
                        return mediaName;
                    
                    mediaName = availableMedia.FirstOrDefault(m => 
                        m.IndexOf("full_bleed", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        ContainsExactFormat(m, formatName));
                    if (!string.IsNullOrEmpty(mediaName))
                        return mediaName;
                }
                
                if (Constants.FormatConstants.FormatToCanonicalNameAlt.TryGetValue(formatName, out string isoName))
                {
                    // Next come the alternative ISO name and any ISO media naming the format,
                    // leaving out names containing "expand".
                    string mediaName = availableMedia.FirstOrDefault(m => 
                        string.Equals(m, isoName, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(mediaName))
                        return mediaName;
                    
                    mediaName = availableMedia.FirstOrDefault(m => 
                        m.IndexOf("ISO", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        ContainsExactFormat(m, formatName) &&
                        m.IndexOf("expand", StringComparison.OrdinalIgnoreCase) < 0);
                    if (!string.IsNullOrEmpty(mediaName))
                        return mediaName;
                }
                
                // If the mapped names give nothing, media naming the format are tried, first
                // without "expand" names and then with them.
                var exactMatch = availableMedia.FirstOrDefault(m => 
                    ContainsExactFormat(m, formatName) &&
                    m.IndexOf("expand", StringComparison.OrdinalIgnoreCase) < 0);
                if (!string.IsNullOrEmpty(exactMatch))
                    return exactMatch;
                
                exactMatch = availableMedia.FirstOrDefault(m => ContainsExactFormat(m, formatName));
                if (!string.IsNullOrEmpty(exactMatch))
                    return exactMatch;
                
                // Как последняя попытка — ищем по фактическому размеру в API
                Point2d standardSize;
                // As a last step, the format's standard size is measured against each media
                // through FindMediaByActualSize.
                if (Constants.FormatConstants.StandardFormats.TryGetValue(formatName, out standardSize))
                {
                    string plotterName = plotSettings.PlotConfigurationName;
                    if (!string.IsNullOrEmpty(plotterName))
                    {
                        string actualSizeMedia = FindMediaByActualSize(plotterName, standardSize.X, standardSize.Y);
                        if (!string.IsNullOrEmpty(actualSizeMedia))
                            return actualSizeMedia;
                    }
                }
            }
            catch { }
            
            return null;
        }
        
        /// <summary>
        /// Checks only the first occurrence and only the character after it. "A1" matches in
        /// "ISO_A1_(594.00_x_841.00_MM)" because "_" follows, but fails in "A10 or A1" because the
        /// first hit is followed by "0". The character before the match is not checked.
        /// </summary>
        private bool ContainsExactFormat(string mediaName, string formatName)
        {
            int idx = mediaName.IndexOf(formatName, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return false;
            
            int endIdx = idx + formatName.Length;
            if (endIdx < mediaName.Length)
            {
                char nextChar = mediaName[endIdx];
                if (char.IsLetterOrDigit(nextChar) && nextChar != '_')
                    return false;
            }
            
            return true;
        }
    }
}
