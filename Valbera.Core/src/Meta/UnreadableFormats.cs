using System;
using System.Collections.Generic;
using System.Linq;

namespace Valbera.Core.Meta
{
    /// <summary>
    /// Formats Valbera recognises but cannot read, pointing the user at the nearest honest fix.
    /// Strings are keyed by file-type ID.
    /// </summary>
    public static class UnreadableFormats
    {
        /// <summary>
        /// One text shared by several IDs, so GetReason's Distinct collapses a batch of DRM files
        /// into a single line.
        /// </summary>
        private const string Drm = "This file is DRM-protected. Valbera doesn't remove DRM.";

        /// <summary>
        /// Kept out of Reasons because whether it applies depends on the platform;
        /// GetReason(string, bool) returns it before the dictionary lookup.
        /// </summary>
        private const string CdaOffWindows = "This is a shortcut to a track on an audio CD, not the audio itself. Convert the track's .aiff file on the CD instead, or convert the .cda on a Windows PC with the CD in the drive.";

        /// <summary>
        /// Unlike GetReason, one matching ID is enough here. A note adds to a readable result
        /// rather than replacing it, so readable candidates beside it do not suppress it. Null or
        /// empty input, or no match, gives null.
        /// </summary>
        public static string GetNote(IReadOnlyCollection<string> fileTypeIds)
        {
            if (fileTypeIds == null || fileTypeIds.Count == 0) return null;

            // Null IDs are skipped because Dictionary rejects null keys. Keys match
            // case-insensitively, so "emb" and "EMB" both find the note, and Distinct on the text
            // leaves one copy.
            var notes = fileTypeIds
                .Where(e => e != null && Notes.ContainsKey(e))
                .Select(e => Notes[e])
                .Distinct()
                .ToList();

            // Null rather than an empty string, so callers can test for the absence of a note.
            return notes.Count == 0 ? null : String.Join(Environment.NewLine, notes);
        }

        /// <summary>Reason for an ID that is unreadable on most platforms but convertible where the OS ships it.</summary>
        public static string GetReason(string fileTypeId)
        {
            // The platform is checked on each call, which lets tests pass either value through the
            // internal overload.
            return GetReason(fileTypeId, OperatingSystem.IsWindows());
        }

        /// <summary>
        /// Testable core of <see cref="GetReason(string)"/>: cda is convertible on Windows, so its unconvertible
        /// reason only applies elsewhere.
        /// </summary>
        internal static string GetReason(string fileTypeId, bool isWindows)
        {
            if (fileTypeId == null) return null;
            // Matched case-insensitively, like the Reasons keys. On Windows the result is null,
            // which also makes the collection overload give no verdict for any batch containing
            // cda.
            if (string.Equals(fileTypeId, "cda", StringComparison.OrdinalIgnoreCase))
                return isWindows ? null : CdaOffWindows;
            // An unknown ID gives null. To the collection overload, null means "possibly
            // readable".
            return Reasons.TryGetValue(fileTypeId, out var reason) ? reason : null;
        }

        /// <summary>Reason for Valbera's own detection result.</summary>
        public static string GetReason(IReadOnlyCollection<string> fileTypeIds)
        {
            return GetReason(fileTypeIds, OperatingSystem.IsWindows());
        }

        /// <summary>
        /// Testable core of <see cref="GetReason(IReadOnlyCollection{string})"/>. Only a full agreement yields a
        /// reason: one unreadable candidate among readable ones is not a verdict. A single reason repeated yields
        /// it once; several distinct ones are listed instead.
        /// </summary>
        internal static string GetReason(IReadOnlyCollection<string> fileTypeIds, bool isWindows)
        {
            // Null or empty input has no verdict.
            if (fileTypeIds == null || fileTypeIds.Count == 0) return null;

            // A null entry maps to a null reason here, so it also blocks the verdict below.
            var reasons = fileTypeIds.Select(e => GetReason(e, isWindows)).ToList();
            // Any candidate without a reason vetoes the whole result. For example, ["max", "png"]
            // gives null, while ["max", "c4d"] gives two reasons.
            if (reasons.Any(e => e == null)) return null;

            // Deduplication is by text, not by ID. ["aax", "acsm"] both map to the DRM text and
            // ["studio", "studio3"] share one message, so each yields a single sentence with no
            // header.
            var distinct = reasons.Distinct().ToList();
            return distinct.Count == 1
                ? distinct[0]
                : "Valbera can't read these files:\n" + String.Join("\n", distinct);
        }

        /// <summary>ID to refusal reason, for formats Valbera's detection resolves but cannot read.</summary>
        private static readonly Dictionary<string, string> Reasons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // 3D scenes and materials with no reader.
            ["max"] = "Valbera can't read 3ds Max scenes. In 3ds Max, export to FBX or OBJ and convert that.",
            ["mdl-ametank"] = "Valbera can't read TechnoSoft AMETank models. In AMETank, export the model as STEP, IGES or STL and convert that.",
            ["mat-3dsmax"] = "Valbera can't read 3ds Max material libraries. They hold material settings, not an image; convert the texture image files the materials reference instead.",
            ["mat-unity"] = "Valbera can't convert Unity materials. They hold shader settings, not an image; convert the texture files (PNG or TGA) the material references instead.",
            ["mat-unreal"] = "Valbera can't convert UE Viewer (UModel) material exports. They name the material's textures but hold no image; convert the texture files that were exported beside the .mat instead.",
            // CAD with no opener shipped.
            ["sldprt"] = "Valbera can't read SolidWorks parts. In SolidWorks, save as STEP or STL and convert that.",
            ["c4d"] = "Valbera can't read Cinema 4D scenes. In Cinema 4D, export to FBX or OBJ and convert that.",
            ["studio3"] = "Valbera can't read Silhouette Studio files. Export from Silhouette Studio as SVG (Designer Edition) or DXF.",
            ["studio"] = "Valbera can't read Silhouette Studio files. Export from Silhouette Studio as SVG (Designer Edition) or DXF.",
            // DRM-protected content.
            ["aax"] = Drm,
            ["acsm"] = Drm,
            // Recognised containers without a decoder.
            ["dat-weatherlog"] = "Valbera recognises this weather-station log but can't convert it yet. The logger's own software can export it as text.",
            ["dat-graph"] = "Valbera recognises this GRAPH container but can't decode it yet. The application that wrote it can export its data.",
            ["dat-terf"] = "Valbera recognises this Two Tribes game archive (TERF) but can't extract its resources yet.",
            ["dat-sds"] = "Valbera recognises this Shima Seiki SDS knitting design but can't decompress it yet. Export it from the SDS software instead.",
            ["dat-qtmdat"] = "This is a fragment of a QuickTime movie without its moov index - the piece left behind when a video is recovered from unallocated disk space. The index that tells a decoder where the frames are is missing, so it can't be played or converted, however the file is renamed.",
            ["dat-pickle"] = "This is a Python pickle - serialized application data. Pickles can only be read by the Python program that wrote them (loading one runs embedded code), so a converter can't open it safely.",
            ["dat-zstddb"] = "This is a game database compressed with Zstandard. The game itself reads it; the decompressed data is the game's own format, which no converter reads.",
            ["cpt-captivate"] = "This is an Adobe Captivate eLearning project, not an image. In Captivate, publish the project to video or export its slides to get picture files.",
            ["cptx"] = "This is an Adobe Captivate eLearning project, not an image. In Captivate, publish the project to video or export its slides to get picture files.",
            ["cpt-vas"] = "This file holds only a small 'VAS' metadata header with a photo-capture date and time - it contains no image data, so no converter can turn it into an image. The photo itself is gone; only this 50-byte sidecar remains.",
            ["dts-zetasizer"] = "This is a Malvern Zetasizer measurement record, not DTS audio: the file holds particle-size measurements, not sound. The Zetasizer software exports the records as text.",
            ["dng-appledouble"] = "This is a macOS metadata sidecar (AppleDouble) - the companion file macOS writes beside a photo when it is copied to a non-Apple disk. It holds Finder information, not the picture. Convert the real photo beside it instead; if only this file was copied, the photo never was.",
            ["dc3-dlsg"] = "This is a Russian income tax declaration (3-NDFL) saved by the FNS Deklaratsiya program, not a DICOM image. The Deklaratsiya program prints or exports it as PDF.",
            ["dat-icu"] = "This is an ICU common data archive - the Unicode ICU library's own locale and timezone resources, shipped inside a program that uses ICU. It carries no document, image or sound a converter could produce, and nothing is wrong with the file.",
            ["smp-sysmex"] = "Valbera recognises this Sysmex hematology analyzer backup but can't read it. The analyzer's own software can export the results as CSV.",
            ["asp"] = "This is a script for Microsoft's classic Active Server Pages web platform. A web server executes it; there is nothing here to convert. The source is plain text, so you can open it in a text editor.",
            ["prn-pclxl"] = "This is a printer job wrapped in a PJL header - the print data a Windows driver sends to a printer, in PCL or PostScript. Valbera cannot convert print jobs - print the document as PDF instead (choose a PDF printer), then convert that PDF.",
            ["adf-amiga-disk"] = "This is an image of an Amiga floppy disk, as Amiga emulators such as WinUAE and FS-UAE use. Valbera reads no disk images - mount it in an emulator to get at the files inside.",
            ["prg"] = "This is a program file saved as .prg: on a Commodore 8-bit computer (C64, VIC-20, PET, C16 or C128) that is 6502 machine code or data, which Valbera cannot run - an emulator can. On MS-DOS .prg is also the source-code extension of the Clipper and dBase compilers; that source is plain text and can be opened in a text editor. A tokenized Commodore BASIC program is detected as Commodore BASIC Program and its listing can be converted to text.",
            ["pgp"] = "This is PGP-encrypted data. Reading its contents needs the recipient's private key and its passphrase, which Valbera does not have - decrypt it in your PGP or GnuPG software. Public and private key rings (which Valbera converts) are recognised as such instead.",
        };

        /// <summary>ID to a second line for a format Valbera can read but which needs a local step first.</summary>
        private static readonly Dictionary<string, string> Notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["emb"] = "Valbera makes pictures from the preview a Wilcom or Hatch EMB stores, but it can't read the stitches: Wilcom encrypts them. For a machine file, open the design in Hatch, Wilcom EmbroideryStudio or TrueSizer, export it as DST, PES or your machine's format, and convert that file here.",
        };
    }
}
