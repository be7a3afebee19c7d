/*
 * Builds one shared table from format keys to FileType records, answers lookups against it, and
 * derives an index from tag strings to the ids of the records that carry each tag. Each record is
 * built from a second string, a display name, a double, an optional list of byte-pattern detector
 * definitions and an array of tags. GetExtension, GetName and Get all read List.Value, and so does
 * the Tags builder, so whichever of them runs first pays for building the whole table. Tags is
 * computed once from the finished table and does not follow later changes to List.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valbera.Integration.Meta.FileTypeDetector;

namespace Valbera.Integration.Meta
{
    /// <summary>
    /// Holds no instance state. The two static Lazy fields are the only data, and the three methods
    /// are thin wrappers over List.Value. The field initializers only create the Lazy objects, so
    /// loading the type is cheap. Each dictionary comes into being on the first .Value read of its
    /// own field, and from then on every caller gets that same instance.
    /// </summary>
    public static class FileTypes
    {
        // "fileTypeId" here refers to the key in `FileTypes.List`
        public static string GetExtension(string fileTypeId)
        {
            // Declared without an initial value because TryGetValue must assign its out parameter.
            // On a miss it sets the parameter to null, and the check below relies on that. For the
            // same reason, the bool that TryGetValue returns is not kept.
            FileType fileType;
            List.Value.TryGetValue(fileTypeId, out fileType);
            // A caller cannot tell a miss apart from a record whose extension string is "?". No
            // entry in the table passes "?" as its second argument, so in practice "?" here means
            // the key was not found.
            return fileType == null ? "?" : fileType.Extension;
        }
        /// <summary>
        /// The display name of a file type, or null for an unknown id.
        /// </summary>
        public static string GetName(string fileTypeId)
        {
            // Goes through Get, and the null-conditional operator turns a miss into null instead
            // of a NullReferenceException. A null id still throws ArgumentNullException from the
            // dictionary inside Get, so only non-null unknown ids produce null. Display names
            // repeat across keys, for example "aif" and "aiff" or "jpeg" and "jpg", so a name
            // cannot be mapped back to a single key.
            return Get(fileTypeId)?.Name;
        }

        /// <summary>
        /// Returns the stored value directly, with no sentinel. A miss yields null, so callers must
        /// check the result before using it, unlike with GetExtension. A null key throws
        /// ArgumentNullException from the dictionary, as in the other two methods. Two calls with
        /// the same key read the same dictionary slot, and nothing in this class replaces the value
        /// once the factory has returned.
        /// </summary>
        public static FileType Get(string fileTypeId)
        {
            FileType fileType;
            // The out value alone decides the result: the record itself for a hit, null for a
            // miss. That is why the bool is discarded, as in GetExtension.
            List.Value.TryGetValue(fileTypeId, out fileType);
            return fileType;
        }

        /// <summary>
        /// The table is built inside the Lazy factory rather than eagerly, so touching FileTypes
        /// does not allocate the several hundred records; the first List.Value read does. The
        /// parameterless Lazy constructor uses LazyThreadSafetyMode.ExecutionAndPublication.
        /// Concurrent first readers therefore wait while one thread runs the factory, and all of
        /// them get the same dictionary. If the factory throws, that exception is cached and thrown
        /// again on every later read.
        /// </summary>
        public static Lazy<Dictionary<string, FileType>> List = new Lazy<Dictionary<string, FileType>>(() =>
        {
            // Created without a comparer, so keys compare ordinally and case-sensitively. "JPG"
            // and "jpg" would be different keys, and the keys written below are all lowercase. No
            // initial capacity is given, so the dictionary grows several times while the entries
            // are added. That cost is paid once, inside the factory.
            var d = new Dictionary<string, FileType>();

            // Each entry assigns through the indexer rather than Add, so a repeated key would not
            // throw. The later assignment would silently replace the earlier record, and only the
            // later one would be seen by Get and by Tags. The arguments are, in order: the key
            // again, a second string, a display name, a double, then null or a list of detector
            // definitions, and finally the tag array. The second string differs from the key in
            // the figma and smp-1 entries.
            d["100"] = new FileType("100", "100", "Toyota Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            // This record has the same display name and an identical tag array as the "100" record
            // above, yet it stays separate. Each of its three tags therefore gets two ids, one
            // from each record, and GetName returns equal strings for the two keys.
            d["10o"] = new FileType("10o", "10o", "Toyota Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["123"] = new FileType("123", "123", "Lotus 1-2-3 Spreadsheet", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["3d"] = new FileType("3d", "3d", "3D drawing CAD Data", 0, null, new[] { "assimp-read", "3d" });
            // The hyphenated strings ending in "-read" or "-write" and the trailing category word
            // "3d" are all just tags to this class. Tags gives each distinct string its own set,
            // so this record's Id is added to five sets. One of them is the "3d" set it shares
            // with records such as "3d", "3mf" and "blend".
            d["3ds"] = new FileType("3ds", "3ds", "3D Studio Max", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "assimp-read", "assimp-write", "3d" });
            d["3fr"] = new FileType("3fr", "3fr", "Hasselblad 3F RAW Image", 0, null, new[] { "imagemagick-read", "camera" });
            // The fourth argument is a double literal. Here it is non-zero, while many
            // neighbouring entries pass 0. None of the members shown reads it: GetExtension,
            // GetName, Get and the Tags builder touch only Extension, Name, Id and Tags. Changing
            // this number therefore has no effect on any lookup in this class.
            d["3g2"] = new FileType("3g2", "3g2", "3GPP2 Multimedia File", 0.018334306758388853, null, new[] { "video" });
            d["3gp"] = new FileType("3gp", "3gp", "3GPP Multimedia File", 0.5800908588780329, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            // Keys are matched whole, with no prefix or suffix logic. "3gp" and "3gpp" are
            // independent records, and a lookup of "3gpp" never falls back to "3gp", or the other
            // way round.
            d["3gpp"] = new FileType("3gpp", "3gpp", "3GPP Media File", 0.1554286726094046, null, new[] { "video" });
            d["3mf"] = new FileType("3mf", "3mf", "3D Manufacturing Format", 0, null, new[] { "aspose-3d-read", "assimp-read", "assimp-write", "3d" });
            d["602"] = new FileType("602", "602", "T602 Document", 0, null, new[] { "libreoffice-writer-read", "document" });
            // "compressed-password" and "compressed" are unrelated strings to GroupBy. This record
            // appears in both sets, and nothing makes one set contain the other. The rar and zip
            // entries further down carry the same pair of tags, so each of those three ids is a
            // member of both sets.
            d["7z"] = new FileType("7z", "7z", "7-Zip Compressed File", 0.0911760119876635, null, new[] { "7zip-read", "7zip-write", "aspose-zip-read", "compressed-password", "compressed" });
            d["8svx"] = new FileType("8svx", "8svx", "Amiga 8-Bit Sound File", 0, null, new[] { "sox-read", "sox-write", "audio" });
            // A single-character key is as valid as any other, because the dictionary imposes no
            // length rule. This record is tagged "developer", while the "ar" record a few lines
            // down is tagged "compressed". The two therefore land in different Tags category sets.
            d["a"] = new FileType("a", "a", "Static Library", 0, null, new[] { "7zip-read", "developer" });
            d["aac"] = new FileType("aac", "aac", "Advanced Audio Coding File", 0.5062581100401968, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["aaf"] = new FileType("aaf", "aaf", "Advanced Authoring Format File", 0.007763174933732217, null, new[] { "video" });
            d["aai"] = new FileType("aai", "aai", "Dune HD Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["abw"] = new FileType("abw", "abw", "AbiWord Document", 0.007432827064211697, null, new[] { "libreoffice-writer-read", "document" });
            d["ac"] = new FileType("ac", "ac", "AC3D", 0, null, new[] { "assimp-read", "3d" });
            d["ac3"] = new FileType("ac3", "ac3", "Audio Codec 3 File", 0.06160987766557696, null, new[] { "ffmpeg-write", "audio" });
            d["ac3d"] = new FileType("ac3d", "ac3d", "3D\u00A0Format\u00A0Data", 0, null, new[] { "assimp-read", "3d" });
            d["ace"] = new FileType("ace", "ace", "WinAce Compressed File", 0.0014865654128423395, null, new[] { "compressed" });
            // The tag array holds a single category word and no read or write strings. This
            // record's Id therefore appears in exactly one Tags set. Many entries below have that
            // same single-tag shape, for example alz, apk and ass.
            d["aes"] = new FileType("aes", "aes", "AES Crypt Encrypted File", 0, null, new[] { "encrypted" });
            d["aff"] = new FileType("aff", "aff", "Acorn Draw", 0, null, new[] { "vector-image" });
            d["afm"] = new FileType("afm", "afm", "Adobe Font Metrics", 0.002312435086643639, null, new[] { "font" });
            // The last string in the array is "vector-image", so Tags.Value["vector-image"]
            // contains this record's Id alongside those of records such as cdr, eps and svg. The
            // six tags before it each add the same Id to a further set, seven in total.
            d["ai"] = new FileType("ai", "ai", "Adobe Illustrator File", 1.4621196704978212, null, new[] { "aspose-psd-read", "autotrace-write", "imagemagick-read", "imagemagick-write", "inkscape-read", "inkscape-write", "vector-image" });
            d["aif"] = new FileType("aif", "aif", "Audio Interchange File Format", 0.2921926905908998, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["aifc"] = new FileType("aifc", "aifc", "Compressed Audio Interchange File", 0.012883566911300276, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            // This entry repeats the display name and tag array of "aif" two lines up, and "aiffc"
            // does the same for "aifc". Aliases like these are kept as separate records, with
            // nothing here to merge them. Every Tags set that holds one Id of such a pair holds
            // the other as well.
            d["aiff"] = new FileType("aiff", "aiff", "Audio Interchange File Format", 0.32770508656435576, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["aiffc"] = new FileType("aiffc", "aiffc", "Compressed Audio Interchange File", 0, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["alz"] = new FileType("alz", "alz", "ALZip Compressed Archive", 0, null, new[] { "compressed" });
            d["amb"] = new FileType("amb", "amb", "Ambisonic B-Format", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["amf"] = new FileType("amf", "amf", "Additive Manufacturing File Format", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "assimp-read", "3d" });
            // This record has a read tag but no write tag, while "aac" and "aif" carry both. The
            // read and write strings are separate tags, so this Id joins the read set for its tool
            // and not the matching write set.
            d["amr"] = new FileType("amr", "amr", "Adaptive Multi-Rate Codec File", 0.2806305151576816, null, new[] { "ffmpeg-read", "audio" });
            d["ape"] = new FileType("ape", "ape", "Monkey's Audio", 0.058306398970371764, null, new[] { "ffmpeg-read", "audio" });
            d["apk"] = new FileType("apk", "apk", "Android Package File", 0, null, new[] { "developer" });
            d["apng"] = new FileType("apng", "apng", "Animated Portable Network Graphics", 0, null, new[] { "aspose-imaging-read", "aspose-imaging-write", "raster-image" });
            d["ar"] = new FileType("ar", "ar", "Linux/Unix Command Library Format", 0, null, new[] { "7zip-read", "compressed" });
            d["arc"] = new FileType("arc", "arc", "Norton Backup Archive", 0.0006606957390410398, null, new[] { "backup" });
            d["arj"] = new FileType("arj", "arj", "ARJ Compressed File Archive", 0, null, new[] { "7zip-read", "compressed" });
            d["art"] = new FileType("art", "art", "Art Image", 0.0014865654128423395, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["arw"] = new FileType("arw", "arw", "Sony Alpha Raw Image Format", 0.250238511161794, null, new[] { "imagemagick-read", "camera" });
            d["ase"] = new FileType("ase", "ase", "3D Studio Max ASCII Export File", 0, null, new[] { "aspose-3d-read", "assimp-read", "3d" });
            d["asf"] = new FileType("asf", "asf", "Advanced Systems Format File", 0.05384670273184474, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["asm"] = new FileType("asm", "asm", "Lua Source File", 0, null, new[] { "developer" });
            d["ass"] = new FileType("ass", "ass", "SubStation Alpha", 0, null, new[] { "subtitles" });
            d["au"] = new FileType("au", "au", "Audacity Audio File", 0.02741887317020315, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            // Holds one of the larger fourth-argument values in this part of the table. As with
            // every such number, lookups ignore it: the value only travels into the FileType
            // constructor, and no member of this class reads it back.
            d["av1"] = new FileType("av1", "av1", "AOMedia Video 1", 1.6206866478676707, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["avchd"] = new FileType("avchd", "avchd", "High Definition Video", 0.08605562001009544, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            // Detector data is a list of named definitions, and each definition holds patterns
            // made of a hex string, an integer offset and a PositionOrigin. This definition has
            // two patterns counted from the beginning, at offsets 0 and 8. Eight hex digits make
            // four bytes, so the second pattern covers offsets 8 through 11. The wav entry further
            // down has the identical first pattern, so the two definitions differ only at offset
            // 8.
            d["avi"] = new FileType("avi", "avi", "Audio Video Interleave File", 3.9697903480280874, new()
                {
                    new("Audio Video Interleave video format", new()
                    {
                        new("52494646", 0, FileTypeDetectorDefinition.PositionOrigin.BOF),
                        new("41564920", 8, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["avif"] = new FileType("avif", "avif", "AV1 Image File Format", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            // A definition with a single pattern of eight hex digits, four bytes, at offset 0 from
            // the beginning. The definition is listed by itself, so no alternatives exist for this
            // key. Fewer than twenty entries in the whole table pass a list here, while the rest
            // pass null.
            d["avr"] = new FileType("avr", "avr", "Audio Visual Research File", 0.0008258696738012997, new()
                {
                    new("Audio Visual Research sample", new()
                    {
                        new("32424954", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "sox-read", "sox-write", "audio" });
            d["avs"] = new FileType("avs", "avs", "AVS X Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["aw"] = new FileType("aw", "aw", "Answer Wizard File", 0, null, new[] { "other" });
            // Three Kindle-style keys follow one another with distinct display names. Only azw3
            // carries a write tag, so the write set for this tool gains azw3's Id and not azw's or
            // azw4's. All three share the "ebook" category set.
            d["azw"] = new FileType("azw", "azw", "Amazon Kindle eBook File", 0.10240783955136117, null, new[] { "calibre-read", "ebook" });
            d["azw3"] = new FileType("azw3", "azw3", "Amazon KF8 eBook File", 0.4134303587049306, null, new[] { "calibre-read", "calibre-write", "ebook" });
            d["azw4"] = new FileType("azw4", "azw4", "Amazon Print Replica eBook", 0.004129348369006499, null, new[] { "calibre-read", "ebook" });
            d["b3d"] = new FileType("b3d", "b3d", "Blitz3D Entity Model File", 0, null, new[] { "assimp-read", "3d" });
            d["bin"] = new FileType("bin", "bin", "PostScript Type 1 (MacBin)", 0.02774922103972367, null, new[] { "other" });
            d["blend"] = new FileType("blend", "blend", "Blender", 0, null, new[] { "assimp-read", "3d" });
            // The two patterns cover offsets 0 through 1 (four hex digits) and 5 through 8 (eight
            // digits), so offsets 2 to 4 are not constrained by this definition. The tag array
            // holds 25 strings. It includes both "raster-image-alpha" and "raster-image", which
            // are separate exact keys in Tags with no prefix relationship.
            d["bmp"] = new FileType("bmp", "bmp", "Bitmap Image", 1.2989278229546843, new()
                {
                    new("Windows Bitmap", new()
                    {
                        new("424D", 0, FileTypeDetectorDefinition.PositionOrigin.BOF),
                        new("00000000", 5, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "aspose-cad-write", "aspose-cells-images-write", "aspose-diagram-write", "aspose-imaging-read", "aspose-imaging-write", "aspose-note-write", "aspose-page-eps-write", "aspose-page-xps-write", "aspose-pdf-images-read", "aspose-pdf-images-write", "aspose-psd-write", "aspose-slides-images-write", "aspose-svg-write", "aspose-words-images-read", "aspose-words-images-write", "autotrace-read", "imagemagick-read", "imagemagick-write", "mrsid-write", "msoffice-write-doc-images", "msoffice-write-ppt-images", "photopea-write", "raster-image-alpha", "uniconvertor-read", "raster-image" });
            // bmp2 and bmp3 reuse bmp's display name but pass null for detector definitions and
            // carry only three tags. Any lookup that goes through detector patterns can only
            // surface the bmp record, while GetName returns the same string for all three keys.
            d["bmp2"] = new FileType("bmp2", "bmp2", "Bitmap Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["bmp3"] = new FileType("bmp3", "bmp3", "Bitmap Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["bpg"] = new FileType("bpg", "bpg", "Better Portable Graphics", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["brf"] = new FileType("brf", "brf", "Braille Ready Format", 0, null, new[] { "imagemagick-write", "other" });
            d["bro"] = new FileType("bro", "bro", "Embroidery File", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["bvh"] = new FileType("bvh", "bvh", "Biovision Hierarchy", 0, null, new[] { "assimp-read", "3d" });
            d["bz"] = new FileType("bz", "bz", "Bzip Compressed File", 0, null, new[] { "compressed" });
            // "bz2" and "bzip2" have different display names but identical tag arrays, while "bz"
            // just above carries only the category tag. A caller listing the members of a read
            // tag's set gets bz2 and bzip2 but not bz.
            d["bz2"] = new FileType("bz2", "bz2", "Bzip2 Compressed File", 0.0008258696738012997, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["bzip2"] = new FileType("bzip2", "bzip2", "BZIP Compressed Archive", 0, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["c"] = new FileType("c", "c", "C/C++ Source Code File", 0, null, new[] { "developer" });
            d["cab"] = new FileType("cab", "cab", "Windows Cabinet File", 0.0006606957390410398, null, new[] { "7zip-read", "developer" });
            d["caf"] = new FileType("caf", "caf", "Core Audio File", 0.038981048603421345, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["cals"] = new FileType("cals", "cals", "CALS Raster Graphic File", 0.00016517393476025996, null, new[] { "imagemagick-read", "raster-image" });
            d["cavs"] = new FileType("cavs", "cavs", "Chinese AVS Video", 0, null, new[] { "video" });
            d["cb7"] = new FileType("cb7", "cb7", "Comic Book 7-Zip Archive", 0, null, new[] { "calibre-read", "ebook" });
            d["cbc"] = new FileType("cbc", "cbc", "Comic Book Collection", 0, null, new[] { "calibre-read", "ebook" });
            // The comic-book keys do not share a category: cbr and cbz end in "compressed", while
            // cb7, cbc and cbt end in "ebook". Tags.Value["ebook"] therefore does not contain cbr
            // or cbz.
            d["cbr"] = new FileType("cbr", "cbr", "Comic Book RAR Archive", 0.1572455858917675, null, new[] { "calibre-read", "compressed" });
            d["cbt"] = new FileType("cbt", "cbt", "Comic Book TAR File", 0, null, new[] { "ebook" });
            d["cbz"] = new FileType("cbz", "cbz", "Comic Book Zip Archive", 0.04393626664622915, null, new[] { "calibre-read", "compressed" });
            d["ccx"] = new FileType("ccx", "ccx", "Corel Compressed Exchange File", 0, null, new[] { "inkscape-read", "uniconvertor-read", "uniconvertor-write", "vector-image" });
            d["cdda"] = new FileType("cdda", "cdda", "CD Digital Audio File", 0.0056159137818488376, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            // The second-to-last string in this array is a write tag, while most of the others are
            // read tags. The membership of each tool's read and write sets is determined entry by
            // entry, with no rule that reading implies writing.
            d["cdr"] = new FileType("cdr", "cdr", "CorelDRAW Image", 1.1507668034747311, null, new[] { "aspose-imaging-read", "inkscape-read", "libreoffice-draw-read", "uniconvertor-write", "vector-image" });
            d["cdt"] = new FileType("cdt", "cdt", "CorelDRAW templates files (7-X3,X4 versions)", 0.00016517393476025996, null, new[] { "inkscape-read", "vector-image" });
            d["cff"] = new FileType("cff", "cff", "Common File Format", 0.002312435086643639, null, new[] { "cad" });
            d["cff2"] = new FileType("cff2", "cff2", "Common File Format", 0, null, new[] { "aspose-cad-read", "cad" });
            // "cgm" carries both a read and a write tag for one tool and reads only for several
            // others. Each of these strings is looked up whole in Tags, so asking whether a key
            // can be written by some tool means checking that exact write string's set.
            d["cgm"] = new FileType("cgm", "cgm", "Computer Graphics Metafile", 0.008919392477054037, null, new[] { "aspose-pdf-read", "autotrace-write", "imagemagick-read", "inkscape-read", "uniconvertor-read", "uniconvertor-write", "vector-image" });
            d["chi"] = new FileType("chi", "chi", "Microsoft Help file Index File", 0, null, new[] { "7zip-read", "developer" });
            d["chm"] = new FileType("chm", "chm", "Compiled HTML Help File", 0.1361033222424542, null, new[] { "7zip-read", "aspose-words-read", "calibre-read", "developer" });
            d["chq"] = new FileType("chq", "chq", "Help Combined Full-Text Search File", 0, null, new[] { "7zip-read", "developer" });
            d["chw"] = new FileType("chw", "chw", "Compiled Help Index File", 0, null, new[] { "7zip-read", "developer" });
            d["cid"] = new FileType("cid", "cid", "Adobe CID Fonts", 0.0006606957390410398, null, new[] { "font" });
            d["cin"] = new FileType("cin", "cin", "Kodak Cineon Bitmap File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["cip"] = new FileType("cip", "cip", "Cisco IP Phone Image Format", 0, null, new[] { "imagemagick-write", "raster-image" });
            d["cmx"] = new FileType("cmx", "cmx", "Corel Metafile Exchange Image", 0.003964174434246239, null, new[] { "inkscape-read", "libreoffice-draw-read", "uniconvertor-write", "vector-image" });
            d["cob"] = new FileType("cob", "cob", "Caligari\u00A0trueSpace\u00A03D\u00A0Object", 0, null, new[] { "assimp-read", "3d" });
            d["cpg"] = new FileType("cpg", "cpg", "ESRI Code Page File", 0, null, new[] { "gis" });
            d["cpio"] = new FileType("cpio", "cpio", "Unix CPIO Archive", 0, null, new[] { "7zip-read", "developer" });
            // cr2 and cr3 have the same display name, but cr2 has one more read tag. The Tags set
            // for that extra string holds cr2 and crw but not cr3.
            d["cr2"] = new FileType("cr2", "cr2", "Canon Raw Image", 0.8836805509673907, null, new[] { "dcraw-read", "imagemagick-read", "camera" });
            d["cr3"] = new FileType("cr3", "cr3", "Canon Raw Image", 0, null, new[] { "imagemagick-read", "camera" });
            d["cramfs"] = new FileType("cramfs", "cramfs", "Elite Unzip Data", 0, null, new[] { "7zip-read", "compressed" });
            d["crw"] = new FileType("crw", "crw", "Canon Raw CIFF Image", 0.00181691328236286, null, new[] { "dcraw-read", "imagemagick-read", "camera" });
            d["cs"] = new FileType("cs", "cs", "C# Source Code File", 0, null, new[] { "developer" });
            d["csm"] = new FileType("csm", "csm", "3ds Max Character Studio Maker File", 0, null, new[] { "assimp-read", "3d" });
            d["css"] = new FileType("css", "css", "Cascading Style Sheet", 0, null, new[] { "developer" });
            // This entry carries nine read or write tags, and its category is "developer" rather
            // than "spreadsheet". It therefore joins Tags.Value["developer"], and
            // Tags.Value["spreadsheet"] does not contain it.
            d["csv"] = new FileType("csv", "csv", "Comma Separated Values File", 2.568289511587282, null, new[] { "aspose-cells-read", "aspose-cells-write", "aspose-pdf-write", "libreoffice-calc-read", "libreoffice-calc-write", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-read-xls", "msoffice-write-xls", "developer" });
            d["cube"] = new FileType("cube", "cube", "Cube Color Lookup Table", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            // Tagged "developer" rather than with an image category, even though its other tags
            // are image read and write strings. Category sets are decided solely by the literal
            // last string of each array.
            d["cur"] = new FileType("cur", "cur", "Windows Cursor", 0.040302440081503424, null, new[] { "imagemagick-read", "imagemagick-write", "developer" });
            d["cut"] = new FileType("cut", "cut", "Dr. Halo Bitmap Image File", 0, null, new[] { "imagemagick-read", "raster-image" });
            d["cvs"] = new FileType("cvs", "cvs", "Continuously Variable Slope Delta modulation", 0.0008258696738012997, null, new[] { "sox-read", "sox-write", "audio" });
            d["cvsd"] = new FileType("cvsd", "cvsd", "Continuously Variable Slope Delta Modulation Audio", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["cvu"] = new FileType("cvu", "cvu", "CVSD Unfiltered Audio", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["cwk"] = new FileType("cwk", "cwk", "ClarisWorks/AppleWorks Text Document", 0, null, new[] { "libreoffice-calc-read", "libreoffice-draw-read", "libreoffice-impress-read", "libreoffice-writer-read", "document" });
            // The tag array pairs read and write strings for two tools. Tags builds separate sets
            // for all four strings and for "3d", so this Id is a member of five sets.
            d["dae"] = new FileType("dae", "dae", "Collada", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "assimp-read", "assimp-write", "3d" });
            d["dat"] = new FileType("dat", "dat", "Barudan Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            // Database-category entries here (dbf, tab, tsv, wdb) each have their own record.
            // Tags.Value["database"] collects all four Ids, though two of them are also named
            // "Tab-Separated Values".
            d["dbf"] = new FileType("dbf", "dbf", "Database File", 0, null, new[] { "libreoffice-calc-read", "libreoffice-calc-write", "database" });
            d["dbk"] = new FileType("dbk", "dbk", "Sony Ericsson Mobile Phone Backup File", 0.0016517393476025994, null, new[] { "backup" });
            d["dcm"] = new FileType("dcm", "dcm", "DICOM Image", 0.03485170023441485, null, new[] { "aspose-imaging-read", "aspose-imaging-write", "imagemagick-read", "raster-image" });
            d["dcr"] = new FileType("dcr", "dcr", "Kodak Digital Camera Raw Image File", 0, null, new[] { "imagemagick-read", "camera" });
            d["dcx"] = new FileType("dcx", "dcx", "ZSoft IBM PC Multi-Page Paintbrush Image", 1.9439320381934992, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            // A single pattern of sixteen hex digits, eight bytes, at offset 0. It is the longest
            // beginning-of-input pattern in this region of the table, so it constrains offsets 0
            // through 7 at once.
            d["dds"] = new FileType("dds", "dds", "DirectDraw Surface", 0.23603355277241148, new()
                {
                    new("DirectDraw Surface", new()
                    {
                        new("444453207C000000", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "imagemagick-read", "imagemagick-write", "photopea-write", "raster-image" });
            // "deb" and "rpm" are tagged "compressed" alongside archive formats, while "cab" is
            // tagged "developer". Any caller grouping archives by category through Tags has to
            // query more than one set.
            d["deb"] = new FileType("deb", "deb", "Debian Software Package", 0.0009910436085615597, null, new[] { "7zip-read", "compressed" });
            d["dff"] = new FileType("dff", "dff", "Philips DSDIFF Format", 0, null, new[] { "audio" });
            d["dfont"] = new FileType("dfont", "dfont", "Mac OS X Data Fork Font", 0.009745262150855336, null, new[] { "fontforge-read", "fontforge-write", "imagemagick-read", "font" });
            d["dib"] = new FileType("dib", "dib", "Device Independent Bitmap File", 0.0008258696738012997, null, new[] { "aspose-imaging-read", "imagemagick-read", "imagemagick-write", "raster-image" });
            d["dicom"] = new FileType("dicom", "dicom", "DICOM Image", 0, null, new[] { "aspose-imaging-read", "aspose-imaging-write", "imagemagick-read", "raster-image" });
            d["dif"] = new FileType("dif", "dif", "Data Interchange Format File", 0, null, new[] { "aspose-cells-write", "libreoffice-calc-read", "libreoffice-calc-write", "spreadsheet" });
            d["divx"] = new FileType("divx", "divx", "DivX-Encoded Movie File", 0.08143074983680815, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["djvu"] = new FileType("djvu", "djvu", "DjVu Image", 1.3512879602736865, null, new[] { "aspose-imaging-read", "calibre-read", "raster-image" });
            d["dll"] = new FileType("dll", "dll", "Dynamic-link library", 0, null, new[] { "developer" });
            d["dmg"] = new FileType("dmg", "dmg", "Mac OS X Disk Image", 0.007432827064211697, null, new[] { "7zip-read", "disk-image" });
            // Two definitions, each with one eight-digit pattern at offset 0, and the two patterns
            // differ. The srf entry further down reuses the first of these patterns exactly. That
            // is the only thing srf's detector data contains, so srf and dng share identical data
            // for that definition.
            d["dng"] = new FileType("dng", "dng", "Digital Negative Image", 0.11479588465838067, new()
                {
                    new("TIFF header (Little-endian)", new()
                    {
                        new("49492A00", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    }),
                    new("TIFF header (Big-endian)", new()
                    {
                        new("4D4D002A", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "aspose-cad-read", "aspose-imaging-read", "imagemagick-read", "camera" });
            // The numeric fourth argument here is large compared with most entries. It is still
            // not read by any lookup in this class.
            d["doc"] = new FileType("doc", "doc", "Word Document", 24.97215167459942, null, new[] { "7zip-read", "aspose-pdf-write", "aspose-words-read", "aspose-words-write", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-read-doc", "msoffice-write-doc", "document" });
            d["docm"] = new FileType("docm", "docm", "Word Open XML Macro-Enabled Document", 0.015526349867464434, null, new[] { "aspose-words-read", "aspose-words-write", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-read-doc", "zip", "document" });
            // "zip" appears as a tag in its own right next to the category "document".
            // Tags.Value["zip"] therefore includes this Id along with many non-archive keys such
            // as odt, pptx and xlsx, and separately from the "compressed" category set.
            d["docx"] = new FileType("docx", "docx", "Word Open XML Document", 6.69103092320337, null, new[] { "7zip-read", "aspose-cells-write", "aspose-pdf-write", "aspose-words-read", "aspose-words-write", "calibre-read", "calibre-write", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-read-doc", "msoffice-write-doc", "zip", "document" });
            d["dot"] = new FileType("dot", "dot", "Word Document Template", 0.5827336418341971, null, new[] { "aspose-words-read", "aspose-words-write", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-read-doc", "document" });
            d["dotm"] = new FileType("dotm", "dotm", "Word Open XML Macro-Enabled Document Template", 0.002973130825684679, null, new[] { "aspose-words-read", "aspose-words-write", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-read-doc", "zip", "document" });
            d["dotx"] = new FileType("dotx", "dotx", "Word Open XML Document Template", 0.017838784954108074, null, new[] { "aspose-words-read", "aspose-words-write", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-read-doc", "zip", "document" });
            d["dps"] = new FileType("dps", "dps", "DivX Player 2 Skin File", 0.002973130825684679, null, new[] { "video" });
            d["dpt"] = new FileType("dpt", "dpt", "Kingsoft Presentation Template", 0, null, new[] { "libreoffice-impress-read", "libreoffice-impress-write", "presentation" });
            d["dpx"] = new FileType("dpx", "dpx", "Digital Picture Exchange File", 0.0013213914780820797, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["drc"] = new FileType("drc", "drc", "Google Draco", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "3d" });
            d["drv"] = new FileType("drv", "drv", "Device Driver", 0, null, new[] { "developer" });
            d["dsb"] = new FileType("dsb", "dsb", "Barudan Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["dsf"] = new FileType("dsf", "dsf", "Sony DSD Stream Format", 0, null, new[] { "audio" });
            d["dss"] = new FileType("dss", "dss", "Digital Speech Standard File", 0.010736305759416897, null, new[] { "audio" });
            // Although the read and write tags here are the same embroidery tool strings used by
            // "exp" and "jef", the category is "cad". The Id goes into Tags.Value["cad"] and not
            // into Tags.Value["embroidery"].
            d["dst"] = new FileType("dst", "dst", "AutoCAD Sheet Set File", 0.28492503746144837, null, new[] { "pyembroidery-read", "pyembroidery-write", "uniconvertor-write", "cad" });
            d["dsz"] = new FileType("dsz", "dsz", "Orchida Embroidery Data File", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["dts"] = new FileType("dts", "dts", "DTS Encoded Audio File", 0.04178900549434576, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["dv"] = new FileType("dv", "dv", "Digital Video", 0.009580088216095076, null, new[] { "video" });
            d["dvms"] = new FileType("dvms", "dvms", "Variable Slope Delta Modulation audio", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["dvr"] = new FileType("dvr", "dvr", "Microsoft Recorded TV Show", 0.007763174933732217, null, new[] { "video" });
            d["dwf"] = new FileType("dwf", "dwf", "Design Web Format", 0, null, new[] { "aspose-cad-read", "aspose-cad-write", "cad" });
            d["dwfx"] = new FileType("dwfx", "dwfx", "Design Web Format", 0, null, new[] { "aspose-cad-read", "cad" });
            d["dwg"] = new FileType("dwg", "dwg", "AutoCAD Drawing Database File", 1.0516624426185752, null, new[] { "aspose-cad-read", "cad" });
            d["dwt"] = new FileType("dwt", "dwt", "AutoCAD Drawing Template", 0, null, new[] { "aspose-cad-read", "cad" });
            // dxf carries eight tags and its category is "cad". The "dwg" and "dwt" records just
            // above carry two each. A record's count of read or write strings varies independently
            // of its category.
            d["dxf"] = new FileType("dxf", "dxf", "Drawing Exchange Format File", 1.041421658663439, null, new[] { "aspose-3d-read", "aspose-cad-read", "aspose-cad-write", "assimp-read", "autotrace-write", "inkscape-read", "photopea-write", "cad" });
            d["emd"] = new FileType("emd", "emd", "Elna Xquisit Embroidery Data", 0, null, new[] { "pyembroidery-read", "embroidery" });
            // This tag array has eighteen strings, so this single record contributes eighteen (Id,
            // tag) pairs to the SelectMany in the Tags builder. The grouping cost grows with the
            // total tag count, not with the number of keys.
            d["emf"] = new FileType("emf", "emf", "Enhanced Windows Metafile", 0.12503666861351675, null, new[] { "aspose-cells-images-write", "aspose-diagram-write", "aspose-imaging-read", "aspose-imaging-write", "aspose-page-eps-write", "aspose-pdf-images-read", "aspose-pdf-images-write", "aspose-slides-images-write", "aspose-words-images-read", "aspose-words-images-write", "autotrace-write", "imagemagick-read", "inkscape-read", "inkscape-write", "msoffice-write-doc-images", "msoffice-write-ppt-images", "photopea-write", "vector-image" });
            d["eml"] = new FileType("eml", "eml", "E-Mail Message", 0, null, new[] { "email" });
            d["emlx"] = new FileType("emlx", "emlx", "Apple Mail Message", 0, null, new[] { "email" });
            d["emz"] = new FileType("emz", "emz", "Windows Compressed Enhanced Metafile", 0, null, new[] { "aspose-imaging-read", "aspose-imaging-write", "vector-image" });
            d["eot"] = new FileType("eot", "eot", "Embedded OpenType Font", 0.037824831060099526, null, new[] { "fontforge-read", "fontforge-write", "font" });
            // This entry carries only three tags even though its fourth argument is among the
            // larger ones. The two values are independent, because nothing here ties the tag count
            // to the number.
            d["epdf"] = new FileType("epdf", "epdf", "Encapsulated Portable Document Format", 30.25127580347209, null, new[] { "imagemagick-read", "imagemagick-write", "document" });
            d["epi"] = new FileType("epi", "epi", "Adobe Encapsulated PostScript Interchange Format", 0, null, new[] { "imagemagick-read", "imagemagick-write", "vector-image" });
            d["eps"] = new FileType("eps", "eps", "Encapsulated PostScript File", 1.5988836884793163, null, new[] { "aspose-imaging-read", "aspose-page-eps-write", "aspose-page-read", "autotrace-write", "imagemagick-read", "imagemagick-write", "inkscape-read", "inkscape-write", "vector-image" });
            d["eps2"] = new FileType("eps2", "eps2", "Adobe Level II Encapsulated PostScript", 0, null, new[] { "imagemagick-write", "vector-image" });
            d["eps3"] = new FileType("eps3", "eps3", "Adobe Level III Encapsulated PostScript", 0, null, new[] { "imagemagick-write", "vector-image" });
            d["epsf"] = new FileType("epsf", "epsf", "Encapsulated PostScript Format File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "vector-image" });
            d["epsi"] = new FileType("epsi", "epsi", "Encapsulated PostScript Interchange Format", 0, null, new[] { "imagemagick-read", "imagemagick-write", "vector-image" });
            d["ept"] = new FileType("ept", "ept", "Encapsulated PostScript Interchange TIFF Preview", 0, null, new[] { "imagemagick-read", "imagemagick-write", "document" });
            // The first pattern covers offsets 0 through 3. The second is 56 hex digits, so 28
            // bytes from offset 30 through 57. An input shorter than 58 bytes cannot contain both,
            // and offsets 4 through 29 are not constrained by this definition.
            d["epub"] = new FileType("epub", "epub", "Open eBook File", 6.964558959166361, new()
                {
                    new("ePub", new()
                    {
                        new("504B0304", 0, FileTypeDetectorDefinition.PositionOrigin.BOF),
                        new("6D696D65747970656170706C69636174696F6E2F657075622B7A6970", 30, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "7zip-read", "aspose-pdf-read", "aspose-pdf-write", "aspose-words-write", "calibre-read", "calibre-write", "libreoffice-writer-write", "pandoc-read", "zip", "ebook" });
            d["erf"] = new FileType("erf", "erf", "Epson RAW Format", 0, null, new[] { "imagemagick-read", "camera" });
            d["esd"] = new FileType("esd", "esd", "Electronic Software Download Image", 0, null, new[] { "7zip-read", "7zip-write", "disk-image" });
            d["et"] = new FileType("et", "et", "Kingsoft Spreadsheets File", 0.0021472611518833793, null, new[] { "libreoffice-calc-read", "libreoffice-calc-write", "spreadsheet" });
            d["ett"] = new FileType("ett", "ett", "Kingsoft Spreadsheets Template", 0, null, new[] { "libreoffice-calc-read", "libreoffice-calc-write", "spreadsheet" });
            d["exe"] = new FileType("exe", "exe", "Windows Executable File", 0, null, new[] { "developer" });
            d["exif"] = new FileType("exif", "exif", "Exchangeable Image Information File", 0.0004955218042807798, null, new[] { "other" });
            d["exp"] = new FileType("exp", "exp", "Melco Embroidery File", 0.00346865262996546, null, new[] { "pyembroidery-read", "pyembroidery-write", "embroidery" });
            d["exr"] = new FileType("exr", "exr", "OpenEXR Image", 0.038155178929620046, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["exy"] = new FileType("exy", "exy", "Eltac Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["f4v"] = new FileType("f4v", "f4v", "Flash MP4 Video", 0.023124350866436393, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["fap"] = new FileType("fap", "fap", "PARIS Audio File", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["fat"] = new FileType("fat", "fat", "File Allocation Table", 0, null, new[] { "7zip-read", "disk-image" });
            d["fax"] = new FileType("fax", "fax", "Group 3 FAX", 0.07333722703355541, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["fb2"] = new FileType("fb2", "fb2", "FictionBook 2.0 File", 0.3427359146275394, null, new[] { "calibre-read", "calibre-write", "libreoffice-writer-read", "ebook" });
            d["fbx"] = new FileType("fbx", "fbx", "Filmbox", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "assimp-read", "assimp-write", "3d" });
            d["fbz"] = new FileType("fbz", "fbz", "FlashBack Screen Recorder Movie", 0, null, new[] { "calibre-read", "video" });
            // The FreeHand-style keys fh, fh1 to fh11 are written in string order (fh1, fh10,
            // fh11, fh2 ...), not numeric order. The order does not matter: dictionary lookup
            // ignores it, and Tags puts their Ids into a HashSet, which keeps no order.
            d["fh"] = new FileType("fh", "fh", "FreeHand Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["fh1"] = new FileType("fh1", "fh1", "FreeHand 1 Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["fh10"] = new FileType("fh10", "fh10", "FreeHand 10 Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["fh11"] = new FileType("fh11", "fh11", "FreeHand 11 Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["fh2"] = new FileType("fh2", "fh2", "FreeHand 2 Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["fh3"] = new FileType("fh3", "fh3", "FreeHand 3 Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["fh4"] = new FileType("fh4", "fh4", "FreeHand 4 Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["fh5"] = new FileType("fh5", "fh5", "FreeHand 5 Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["fh6"] = new FileType("fh6", "fh6", "FreeHand 6 Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["fh7"] = new FileType("fh7", "fh7", "FreeHand 7 Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["fh8"] = new FileType("fh8", "fh8", "FreeHand 8 Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["fh9"] = new FileType("fh9", "fh9", "FreeHand 9 Drawing File", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            // A single eight-digit pattern at offset 0. The figma entry below also has one pattern
            // at offset 0, but sixteen digits long and different, so the detector data of the two
            // records does not overlap.
            d["fig"] = new FileType("fig", "fig", "XFig File Format", 0.03435617843013407, new()
                {
                    new("XFig file", new()
                    {
                        new("23464947", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "autotrace-write", "imagemagick-read", "uniconvertor-read", "uniconvertor-write", "vector-image" });
            // The key is "figma" but the second argument is "fig", the same string the "fig"
            // record above passes. Two records therefore carry that second string. Anything keyed
            // by it alone, rather than by the dictionary key, cannot tell them apart. Its category
            // "ux" is shared with sketch and xd.
            d["figma"] = new FileType("figma", "fig", "Figma File Format", 0, new()
                {
                    new("Figma file", new()
                    {
                        new("6669672D6B697769", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "photopea-read", "ux" });
            d["fits"] = new FileType("fits", "fits", "Flexible Image Transport System File", 0.003633826564725719, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            // One definition, one eight-digit pattern at offset 0. flac is the only entry among
            // the audio keys near here that passes detector data; the others pass null.
            d["flac"] = new FileType("flac", "flac", "Free Lossless Audio Codec File", 1.1859488515786663, new()
                {
                    new("FLAC lossless compressed audio", new()
                    {
                        new("664C6143", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["flif"] = new FileType("flif", "flif", "Free Lossless Image Format File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            // A video record with a fourth-argument value above 2 and no detector data. Whether a
            // record has patterns is independent of that number; jpeg and pdf have both, while
            // this one has only the number.
            d["flv"] = new FileType("flv", "flv", "Animate Video", 2.5388885511999555, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["fodg"] = new FileType("fodg", "fodg", "Flat XML ODF Drawing", 0, null, new[] { "libreoffice-draw-read", "libreoffice-draw-write", "vector-image" });
            d["fodp"] = new FileType("fodp", "fodp", "OpenDocument Flat XML Presentation", 0, null, new[] { "libreoffice-impress-read", "libreoffice-impress-write", "presentation" });
            d["fods"] = new FileType("fods", "fods", "OpenDocument Flat XML Spreadsheet", 0, null, new[] { "aspose-cells-read", "aspose-cells-write", "libreoffice-calc-read", "libreoffice-calc-write", "spreadsheet" });
            d["fodt"] = new FileType("fodt", "fodt", "Flat XML ODF Text Document", 0, null, new[] { "libreoffice-writer-read", "libreoffice-writer-write", "document" });
            d["fpx"] = new FileType("fpx", "fpx", "FlashPix Bitmap Image File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["fssd"] = new FileType("fssd", "fssd", "8-bit unsigned integer PCM RAW Audio", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["fts"] = new FileType("fts", "fts", "Flexible Image Transport System", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["fx"] = new FileType("fx", "fx", "JavaFX", 0, null, new[] { "inkscape-write", "vector-image" });
            d["fxg"] = new FileType("fxg", "fxg", "Flash XML Graphics", 0, null, new[] { "inkscape-write", "vector-image" });
            d["fxy"] = new FileType("fxy", "fxy", "Fortron Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["g3"] = new FileType("g3", "g3", "CCITT Group 3 Fax Image", 0.00016517393476025996, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["g4"] = new FileType("g4", "g4", "Group 4 FAX", 0.00016517393476025996, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            // "gcode" uses the embroidery read and write tag strings but the category "cad". As
            // with dst, the Tags category set it joins follows only its last tag.
            d["gcode"] = new FileType("gcode", "gcode", "G-Code 3D Printer File", 0, null, new[] { "pyembroidery-read", "pyembroidery-write", "cad" });
            d["gdb"] = new FileType("gdb", "gdb", "GPS Database File", 0, null, new[] { "aspose-gis-read", "aspose-gis-write", "gis" });
            d["geojson"] = new FileType("geojson", "geojson", "GeoJSON File", 0, null, new[] { "aspose-gis-read", "aspose-gis-write", "gis" });
            // Both definitions also include a one-byte pattern given with EOF origin and offset 0.
            // It is listed after the first pattern and is checked at the end of the input.
            d["gif"] = new FileType("gif", "gif", "Graphical Interchange Format File", 6.137037546017458, new()
                {
                    new("GIF 1987a", new()
                    {
                        new("474946383761", 0, FileTypeDetectorDefinition.PositionOrigin.BOF),
                        new("3B", 0, FileTypeDetectorDefinition.PositionOrigin.EOF)
                    }),
                    new("GIF 1989a", new()
                    {
                        new("474946383961", 0, FileTypeDetectorDefinition.PositionOrigin.BOF),
                        new("3B", 0, FileTypeDetectorDefinition.PositionOrigin.EOF)
                    })
                }, new[] { "aspose-cad-write", "aspose-cells-images-write", "aspose-diagram-write", "aspose-imaging-read", "aspose-imaging-write", "aspose-note-write", "aspose-page-eps-write", "aspose-pdf-images-read", "aspose-pdf-images-write", "aspose-psd-write", "aspose-slides-images-write", "aspose-svg-write", "aspose-words-images-read", "aspose-words-images-write", "ffmpeg-read", "ffmpeg-write", "imagemagick-read", "imagemagick-write", "msoffice-write-doc-images", "msoffice-write-ppt-images", "photopea-write", "raster-image-alpha", "raster-image-multi-frame", "uniconvertor-read", "raster-image" });
            // glb and gltf share read and write tags for one tool. Only gltf also carries a second
            // tool's read and write strings, so those two sets hold gltf and not glb.
            d["glb"] = new FileType("glb", "glb", "Binary GL Transmission Format File", 0, null, new[] { "assimp-read", "assimp-write", "3d" });
            d["gltf"] = new FileType("gltf", "gltf", "GL Transmission Format", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "assimp-read", "assimp-write", "3d" });
            d["gml"] = new FileType("gml", "gml", "Geography Markup Language File", 0, null, new[] { "aspose-gis-read", "gis" });
            d["gnm"] = new FileType("gnm", "gnm", "Gnumeric Spreadsheet", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["gnumeric"] = new FileType("gnumeric", "gnumeric", "Gnumeric Spreadsheet", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["gpt"] = new FileType("gpt", "gpt", "GUID Partition Table", 0, null, new[] { "7zip-read", "disk-image" });
            d["gpx"] = new FileType("gpx", "gpx", "GPS Exchange File", 0, null, new[] { "aspose-gis-read", "aspose-gis-write", "gis" });
            d["gsm"] = new FileType("gsm", "gsm", "GSM 06.10 Lossy Speech Compression", 0.030722351865408348, null, new[] { "sox-read", "sox-write", "audio" });
            d["gsrt"] = new FileType("gsrt", "gsrt", "Grandstream ring-tone File", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["gt"] = new FileType("gt", "gt", "Gold Thread Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["gv"] = new FileType("gv", "gv", "Graphviz", 0, null, new[] { "raster-image" });
            // gz and gzip are separate records with identical tag arrays. tgz and tar.gz further
            // down are separate again. Looking up any one of these keys never returns another's
            // record.
            d["gz"] = new FileType("gz", "gz", "Gnu Zipped Archive", 0.008423870672773257, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["gzip"] = new FileType("gzip", "gzip", "GNU Compressed Archive", 0.008093522803252737, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["hcom"] = new FileType("hcom", "hcom", "Huffman Compressed Audio", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["hdr"] = new FileType("hdr", "hdr", "High Dynamic Range Image", 0.03501687416917511, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            // This entry has a non-zero fourth argument and one read tag. "heif" on the next line
            // has only the category tag, so a read tag's set includes heic and not heif.
            d["heic"] = new FileType("heic", "heic", "High Efficiency Image Format", 4.102590191575337, null, new[] { "imagemagick-read", "raster-image" });
            d["heif"] = new FileType("heif", "heif", "High Efficiency Image File", 1.6436458247993466, null, new[] { "raster-image" });
            d["hevc"] = new FileType("hevc", "hevc", "High Efficiency Video Coding File", 0.030392003995887828, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["hfs"] = new FileType("hfs", "hfs", "MacImage Macintosh HFS Disk", 0, null, new[] { "7zip-read", "disk-image" });
            d["hfsx"] = new FileType("hfsx", "hfsx", "HSFX File", 0, null, new[] { "7zip-read", "disk-image" });
            d["hmp"] = new FileType("hmp", "hmp", "3D GameStudio Terrain Entity File", 0, null, new[] { "assimp-read", "3d" });
            d["hpgl"] = new FileType("hpgl", "hpgl", "HP Graphics Language Plotter File", 0, null, new[] { "imagemagick-read", "inkscape-read", "vector-image" });
            d["hrz"] = new FileType("hrz", "hrz", "Slow Scan TeleVision", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["htk"] = new FileType("htk", "htk", "Hidden Markov Model Toolkit File", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["htm"] = new FileType("htm", "htm", "Hypertext Markup Language File", 0.09646157789999181, null, new[] { "aspose-3d-write", "aspose-cells-read", "aspose-cells-write", "aspose-diagram-write", "aspose-note-write", "aspose-pdf-read", "aspose-pdf-write", "aspose-slides-write", "aspose-tasks-write", "aspose-words-read", "aspose-words-write", "libreoffice-calc-read", "libreoffice-calc-write", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-write-doc", "msoffice-write-xls", "pandoc-read", "pandoc-write", "pdf2htmlex-write", "developer" });
            // html's tag array has 22 strings and htm's has 21. The only difference is one extra
            // read tag on html, so exactly one Tags set contains html but not htm.
            d["html"] = new FileType("html", "html", "Hypertext Markup Language File", 5.824363287516286, null, new[] { "aspose-3d-write", "aspose-cells-read", "aspose-cells-write", "aspose-diagram-write", "aspose-note-write", "aspose-pdf-read", "aspose-pdf-write", "aspose-slides-write", "aspose-tasks-write", "aspose-words-read", "aspose-words-write", "calibre-read", "libreoffice-calc-read", "libreoffice-calc-write", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-write-doc", "msoffice-write-xls", "pandoc-read", "pandoc-write", "pdf2htmlex-write", "developer" });
            d["htmlz"] = new FileType("htmlz", "htmlz", "Zipped HTML eBook", 0.0011562175433218196, null, new[] { "calibre-read", "calibre-write", "ebook" });
            d["hus"] = new FileType("hus", "hus", "Husqvarna Designer I Embroidery Machine Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["hwp"] = new FileType("hwp", "hwp", "Hangul WP 97", 0, null, new[] { "libreoffice-writer-read", "document" });
            d["hxi"] = new FileType("hxi", "hxi", "HXI Microsoft Help File", 0, null, new[] { "7zip-read", "developer" });
            d["hxq"] = new FileType("hxq", "hxq", "HXQ Microsoft Help File", 0, null, new[] { "7zip-read", "developer" });
            d["hxr"] = new FileType("hxr", "hxr", "HXR Microsoft Help File", 0, null, new[] { "7zip-read", "developer" });
            d["hxs"] = new FileType("hxs", "hxs", "HXS Microsoft Help File", 0, null, new[] { "7zip-read", "developer" });
            d["hxw"] = new FileType("hxw", "hxw", "HXW Microsoft Help File", 0, null, new[] { "7zip-read", "developer" });
            d["icb"] = new FileType("icb", "icb", "Targa ICB Bitmap Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["icl"] = new FileType("icl", "icl", "Windows Icon Library File", 0, null, new[] { "developer" });
            d["icns"] = new FileType("icns", "icns", "macOS Icon Resource File", 0.06408748668698086, null, new[] { "developer" });
            // The first pattern covers offsets 0 through 3. Four further single-byte patterns sit
            // at offsets 9, 11, 17 and 21, making five patterns in one definition. Offsets 4 to 8,
            // 10, 12 to 16 and 18 to 20 are not constrained.
            d["ico"] = new FileType("ico", "ico", "Windows Icon File", 3.9451794317488087, new()
                {
                    new("Windows Icon", new()
                    {
                        new("00000100", 0, FileTypeDetectorDefinition.PositionOrigin.BOF),
                        new("00", 9, FileTypeDetectorDefinition.PositionOrigin.BOF),
                        new("00", 11, FileTypeDetectorDefinition.PositionOrigin.BOF),
                        new("00", 17, FileTypeDetectorDefinition.PositionOrigin.BOF),
                        new("00", 21, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["ics"] = new FileType("ics", "ics", "Calendar File", 0, null, new[] { "email" });
            d["ifc"] = new FileType("ifc", "ifc", "Industry Foundation Classes File", 0, null, new[] { "aspose-cad-read", "assimp-read", "cad" });
            d["ifczip"] = new FileType("ifczip", "ifczip", "Compessed\u00A0IFC\u00A0File", 0, null, new[] { "assimp-read", "3d" });
            d["iges"] = new FileType("iges", "iges", "Initial Graphics Exchange Specification", 0, null, new[] { "aspose-cad-read", "cad" });
            d["iiq"] = new FileType("iiq", "iiq", "Phase One Raw Image", 0.00016517393476025996, null, new[] { "imagemagick-read", "raster-image" });
            d["ima"] = new FileType("ima", "ima", "Headerless File of IMA ADPCM Audio Data", 0, null, new[] { "audio" });
            d["img"] = new FileType("img", "img", "Disc Image Data File", 0.008589044607533517, null, new[] { "7zip-read", "disk-image" });
            d["inb"] = new FileType("inb", "inb", "Inbro Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["ipl"] = new FileType("ipl", "ipl", "IPL Image Sequence", 0.00016517393476025996, null, new[] { "imagemagick-read", "imagemagick-write", "3d" });
            d["ircam"] = new FileType("ircam", "ircam", "IRCAM SoundFile", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["irr"] = new FileType("irr", "irr", "Irrlicht 3D Scene", 0, null, new[] { "assimp-read", "3d" });
            d["irrmesh"] = new FileType("irrmesh", "irrmesh", "Irrlicht\u00A0Static\u00A0Mesh\u00A0File", 0, null, new[] { "assimp-read", "3d" });
            d["iso"] = new FileType("iso", "iso", "Disc Image", 0.016021871671745215, null, new[] { "7zip-read", "disk-image" });
            d["isobrl"] = new FileType("isobrl", "isobrl", "ISO/TR 11548-1 BRaiLle", 0, null, new[] { "imagemagick-write", "other" });
            d["isobrl6"] = new FileType("isobrl6", "isobrl6", "ISO/TR 11548-1 BRaiLle 6 dots", 0, null, new[] { "imagemagick-write", "other" });
            d["j2c"] = new FileType("j2c", "j2c", "JPEG 2000 Code Stream", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["j2k"] = new FileType("j2k", "j2k", "JPEG 2000 Image", 0.00016517393476025996, null, new[] { "aspose-imaging-read", "aspose-imaging-write", "imagemagick-read", "imagemagick-write", "uniconvertor-read", "raster-image" });
            // jar carries the "zip" tag and the category "developer". Tags.Value["zip"] and
            // Tags.Value["developer"] both contain it, as they do for nupkg.
            d["jar"] = new FileType("jar", "jar", "Java Archive File", 0.02940096038732627, null, new[] { "7zip-read", "7zip-write", "zip", "developer" });
            d["java"] = new FileType("java", "java", "Java Source Code File", 0, null, new[] { "developer" });
            // The fourth argument here is one of the largest in the table and the tag array has
            // only two strings. The number and the tag count are unrelated.
            d["jbg"] = new FileType("jbg", "jbg", "Image JBIG 1-bit Raster", 100.86346326135273, null, new[] { "imagemagick-write", "raster-image" });
            d["jbig"] = new FileType("jbig", "jbig", "Joint Bi-level Image Experts Group", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["jef"] = new FileType("jef", "jef", "Janome Embroidery Format", 0, null, new[] { "pyembroidery-read", "pyembroidery-write", "embroidery" });
            d["jfi"] = new FileType("jfi", "jfi", "JPEG File Interchange Image", 0, null, new[] { "imagemagick-read", "raster-image" });
            d["jfif"] = new FileType("jfif", "jfif", "JPEG File Interchange Format", 0.40748409705356126, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["jif"] = new FileType("jif", "jif", "JPEG Interchange Format", 0.24924746755323227, null, new[] { "imagemagick-read", "raster-image" });
            d["jng"] = new FileType("jng", "jng", "JPEG Network Graphic", 56.16310199292263, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["jnx"] = new FileType("jnx", "jnx", "Garmin Tile Format", 0, null, new[] { "imagemagick-read", "raster-image" });
            d["jp2"] = new FileType("jp2", "jp2", "JPEG 2000 Core Image", 0.07333722703355541, null, new[] { "aspose-psd-write", "imagemagick-read", "imagemagick-write", "raster-image" });
            d["jpc"] = new FileType("jpc", "jpc", "JPEG 2000 Code Stream File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["jpe"] = new FileType("jpe", "jpe", "JPE Image", 2.2542938616080277, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            // jpeg and jpg, on the next entry, have identical detector definitions, three bytes at
            // offset 0. jpeg's tag array has 24 strings and jpg's has 19. The five extra strings
            // put jpeg's Id into five Tags sets that do not contain jpg.
            d["jpeg"] = new FileType("jpeg", "jpeg", "JPEG Image", 160.389671739929, new()
                {
                    new("JPEG bitmap", new()
                    {
                        new("FFD8FF", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "aspose-cad-write", "aspose-cells-images-write", "aspose-diagram-write", "aspose-imaging-read", "aspose-imaging-write", "aspose-note-write", "aspose-page-eps-write", "aspose-page-xps-write", "aspose-pdf-images-read", "aspose-pdf-images-write", "aspose-psd-write", "aspose-slides-images-write", "aspose-svg-write", "aspose-tasks-write", "aspose-words-images-read", "aspose-words-images-write", "imagemagick-read", "imagemagick-write", "mrsid-write", "msoffice-write-doc-images", "msoffice-write-ppt-images", "photopea-write", "uniconvertor-read", "raster-image" });
            // The same key-to-record separation applies as for jpeg: GetName returns the same
            // display name for both keys, but Tags membership differs as described above. The
            // fourth argument here is the second largest in the table.
            d["jpg"] = new FileType("jpg", "jpg", "JPEG Image", 286.35759099762413, new()
                {
                    new("JPEG bitmap", new()
                    {
                        new("FFD8FF", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "aspose-cad-write", "aspose-diagram-write", "aspose-note-write", "aspose-page-eps-write", "aspose-page-xps-write", "aspose-pdf-images-read", "aspose-pdf-images-write", "aspose-psd-write", "aspose-slides-images-write", "aspose-tasks-write", "aspose-words-images-read", "aspose-words-images-write", "imagemagick-read", "imagemagick-write", "mrsid-write", "msoffice-write-doc-images", "msoffice-write-ppt-images", "photopea-write", "raster-image" });
            d["jps"] = new FileType("jps", "jps", "Stereo JPEG Image", 101.16028082211692, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["js"] = new FileType("js", "js", "JavaScript File", 0, null, new[] { "developer" });
            d["json"] = new FileType("json", "json", "JavaScript Object Notation File", 2.64228743435988, null, new[] { "developer" });
            d["jsx"] = new FileType("jsx", "jsx", "React JavaScript File", 0, null, new[] { "developer" });
            d["jt"] = new FileType("jt", "jt", "Siemens JT File", 0, null, new[] { "aspose-3d-read", "cad" });
            d["jxl"] = new FileType("jxl", "jxl", "JPEG XL Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["jxr"] = new FileType("jxr", "jxr", "JPEG XR Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["k25"] = new FileType("k25", "k25", "Kodak K25 Image", 0, null, new[] { "imagemagick-read", "camera" });
            d["kdc"] = new FileType("kdc", "kdc", "Kodak Digital Camera Raw Image Format", 0.0011562175433218196, null, new[] { "imagemagick-read", "camera" });
            d["key"] = new FileType("key", "key", "Keynote File", 0.1402326706114607, null, new[] { "libreoffice-impress-read", "presentation" });
            // A key can contain a dot. GetExtension("key.zip") finds this record, and no lookup
            // splits the string at the dot, so "zip" and "key" remain separate records. The same
            // applies to numbers.zip, pages.zip and the tar.* keys.
            d["key.zip"] = new FileType("key.zip", "key.zip", "Keynote File", 0, null, new[] { "presentation" });
            d["kml"] = new FileType("kml", "kml", "Keyhole Markup Language File", 0, null, new[] { "aspose-gis-read", "aspose-gis-write", "gis" });
            d["ksm"] = new FileType("ksm", "ksm", "Pfaff Embroidery Design File", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["kwd"] = new FileType("kwd", "kwd", "KWord Document", 0, null, new[] { "document" });
            d["less"] = new FileType("less", "less", "LESS Style Sheet", 0, null, new[] { "developer" });
            d["lha"] = new FileType("lha", "lha", "LHARC Compressed Archive", 0, null, new[] { "7zip-read", "compressed" });
            d["lib"] = new FileType("lib", "lib", "Generic Data Library", 0, null, new[] { "7zip-read", "developer" });
            // Tagged with both read and write strings for one ebook tool and read only for an
            // archive tool. Each of those strings is a separate Tags key, so the four tags add
            // this Id to four sets.
            d["lit"] = new FileType("lit", "lit", "Microsoft Reader eBook File", 0.04674422353715356, null, new[] { "7zip-read", "calibre-read", "calibre-write", "ebook" });
            d["lrc"] = new FileType("lrc", "lrc", "LyRiCs", 0, null, new[] { "subtitles" });
            d["lrf"] = new FileType("lrf", "lrf", "BroadBand eBook", 0.02328952480119665, null, new[] { "calibre-read", "calibre-write", "libreoffice-writer-read", "ebook" });
            d["lua"] = new FileType("lua", "lua", "Lua Source File", 0, null, new[] { "developer" });
            d["lwo"] = new FileType("lwo", "lwo", "LightWave 3D", 0, null, new[] { "assimp-read", "3d" });
            d["lwp"] = new FileType("lwp", "lwp", "Lotus Word Pro Document", 0.003138304760444939, null, new[] { "libreoffice-writer-read", "document" });
            d["lws"] = new FileType("lws", "lws", "LightWave 3D Scene File", 0, null, new[] { "assimp-read", "3d" });
            d["lxo"] = new FileType("lxo", "lxo", "Luxology 3D Scene", 0, null, new[] { "assimp-read", "3d" });
            d["lz"] = new FileType("lz", "lz", "Lzip Compressed File", 0, null, new[] { "compressed" });
            d["lzh"] = new FileType("lzh", "lzh", "LH ARC Compressed Archive", 0.00016517393476025996, null, new[] { "7zip-read", "compressed" });
            d["lzma"] = new FileType("lzma", "lzma", "LZMA Compressed File", 0, null, new[] { "7zip-read", "compressed" });
            d["lzo"] = new FileType("lzo", "lzo", "LZO Compressed File", 0, null, new[] { "compressed" });
            d["m2t"] = new FileType("m2t", "m2t", "HDV Video", 0.010571131824656637, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["m2ts"] = new FileType("m2ts", "m2ts", "Blu-ray BDAV Video", 0.08357801098869153, null, new[] { "video" });
            d["m2v"] = new FileType("m2v", "m2v", "MPEG-2 Video", 0.013544262650341315, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            // m4a and m4b share a read tag, but only m4a also has a write tag. m4p just after has
            // only the category tag. Three similar keys thus land in three different combinations
            // of Tags sets.
            d["m4a"] = new FileType("m4a", "m4a", "MPEG-4 Audio File", 4.068068839210442, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["m4b"] = new FileType("m4b", "m4b", "MPEG-4 Audio Book File", 0.09431431674810843, null, new[] { "ffmpeg-read", "audio" });
            d["m4p"] = new FileType("m4p", "m4p", "iTunes Music Store Audio File", 0, null, new[] { "audio" });
            d["m4r"] = new FileType("m4r", "m4r", "MPEG 4 Ringtones Audio", 0.3247319557386711, null, new[] { "audio" });
            d["m4v"] = new FileType("m4v", "m4v", "iTunes Video", 0.3131697803054529, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["mac"] = new FileType("mac", "mac", "MacPaint Image", 0.024445742344518472, null, new[] { "imagemagick-read", "raster-image" });
            d["map"] = new FileType("map", "map", "Colormap Intensities and Indices File", 0.05781087716609098, null, new[] { "imagemagick-read", "imagemagick-write", "other" });
            // markdown and md have the same display name but different tag arrays: md has seven
            // strings and markdown has four. The sets for md's extra read and write tags contain
            // md but not markdown.
            d["markdown"] = new FileType("markdown", "markdown", "Markdown Documentation File", 0, null, new[] { "aspose-cells-write", "aspose-words-read", "aspose-words-write", "developer" });
            d["mat"] = new FileType("mat", "mat", "MATLAB Image Format", 0.0006606957390410398, null, new[] { "imagemagick-read", "imagemagick-write", "data" });
            d["maud"] = new FileType("maud", "maud", "Sample Format File", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["mbox"] = new FileType("mbox", "mbox", "Email Mailbox File", 0, null, new[] { "email" });
            d["mbr"] = new FileType("mbr", "mbr", "Master Boot Record", 0, null, new[] { "7zip-read", "disk-image" });
            d["mbx"] = new FileType("mbx", "mbx", "Outlook Express Mailbox", 0, null, new[] { "email" });
            d["mcw"] = new FileType("mcw", "mcw", "MacWrite Document", 0, null, new[] { "libreoffice-writer-read", "document" });
            d["md"] = new FileType("md", "md", "Markdown Documentation File", 0.09348844707430712, null, new[] { "aspose-cells-write", "aspose-pdf-read", "aspose-words-read", "aspose-words-write", "pandoc-read", "pandoc-write", "developer" });
            d["md2"] = new FileType("md2", "md2", "Quake 2 Model", 0, null, new[] { "assimp-read", "3d" });
            d["md3"] = new FileType("md3", "md3", "Quake 3 Model", 0, null, new[] { "assimp-read", "3d" });
            d["md5anim"] = new FileType("md5anim", "md5anim", "Doom 3 MD5 Animation", 0, null, new[] { "assimp-read", "3d" });
            d["md5camera"] = new FileType("md5camera", "md5camera", "Doom 3 MD5 Camera Data", 0, null, new[] { "assimp-read", "3d" });
            d["md5mesh"] = new FileType("md5mesh", "md5mesh", "Doom 3 MD5 Mesh", 0, null, new[] { "assimp-read", "3d" });
            d["mdb"] = new FileType("mdb", "mdb", "Microsoft Access Database", 0, null, new[] { "database" });
            d["mdl"] = new FileType("mdl", "mdl", "3D\u00A0Design\u00A0Plus\u00A0Model", 0, null, new[] { "assimp-read", "3d" });
            d["mef"] = new FileType("mef", "mef", "Mamiya RAW Image", 0, null, new[] { "imagemagick-read", "camera" });
            d["mesh"] = new FileType("mesh", "mesh", "3D\u00A0Graphic\u00A0Data", 0, null, new[] { "assimp-read", "3d" });
            d["mht"] = new FileType("mht", "mht", "MHTML Web Archive", 0, null, new[] { "aspose-pdf-read", "developer" });
            d["mhtml"] = new FileType("mhtml", "mhtml", "MIME HTML File", 0, null, new[] { "aspose-cells-read", "aspose-cells-write", "aspose-words-read", "aspose-words-write", "developer" });
            d["mid"] = new FileType("mid", "mid", "MIDI File", 0, null, new[] { "audio" });
            d["midi"] = new FileType("midi", "midi", "MIDI File", 0, null, new[] { "audio" });
            d["mif"] = new FileType("mif", "mif", "MapInfo Interchange Format File", 0, null, new[] { "aspose-gis-read", "gis" });
            d["miff"] = new FileType("miff", "miff", "Magick Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["mit"] = new FileType("mit", "mit", "Mitsubishi Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["mjpeg"] = new FileType("mjpeg", "mjpeg", "Motion JPEG", 0.014370132324142615, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["mk3d"] = new FileType("mk3d", "mk3d", "Matroska 3D Video File", 0, null, new[] { "video" });
            d["mka"] = new FileType("mka", "mka", "Matroska Audio File", 0.013874610519861835, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["mks"] = new FileType("mks", "mks", "Matroska Elementary Stream File", 0, null, new[] { "video" });
            // A video record with only read and write tags for one tool. mkv's near neighbours
            // mk3d and mks carry only the "video" category, so they are absent from that tool's
            // sets.
            d["mkv"] = new FileType("mkv", "mkv", "Matroska Video", 2.619823779232483, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["mml"] = new FileType("mml", "mml", "MathML 2.0", 0, null, new[] { "libreoffice-math-read", "libreoffice-math-write", "math" });
            d["mng"] = new FileType("mng", "mng", "Multiple Network Graphic", 2.232821250089194, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["mobi"] = new FileType("mobi", "mobi", "Mobipocket eBook", 2.6820943526371006, null, new[] { "aspose-words-read", "calibre-read", "calibre-write", "ebook" });
            d["mod"] = new FileType("mod", "mod", "MOD Video", 0.03914622253818161, null, new[] { "video" });
            d["mos"] = new FileType("mos", "mos", "Leaf Camera RAW File", 0, null, new[] { "camera" });
            d["mot"] = new FileType("mot", "mot", "LightWave\u00A0Motion\u00A0Data", 0, null, new[] { "assimp-read", "3d" });
            d["mov"] = new FileType("mov", "mov", "Apple QuickTime Movie", 4.442352975377191, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["mp"] = new FileType("mp", "mp", "Microsoft Multiplan", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["mp2"] = new FileType("mp2", "mp2", "MPEG Layer II Compressed Audio File", 0.29846930011178974, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            // A single six-digit pattern, three bytes, at offset 0. This record also carries a
            // write tag for a second audio tool that "mp2" does not carry.
            d["mp3"] = new FileType("mp3", "mp3", "MP3 Audio File", 33.25942350332594, new()
                {
                    new("MP3 audio (ID3 v2.x tag)", new()
                    {
                        new("494433", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "ffmpeg-read", "ffmpeg-write", "sox-write", "audio" });
            // The only pattern starts at offset 4, not 0, and covers offsets 4 through 7. Bytes 0
            // through 3 are left unconstrained by this definition.
            d["mp4"] = new FileType("mp4", "mp4", "MPEG-4 Video", 33.1178694412364, new()
                {
                    new("MPEG-4 video file", new()
                    {
                        new("66747970", 4, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["mpa"] = new FileType("mpa", "mpa", "MPEG-2 Audio File", 0.013048740846060536, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["mpeg"] = new FileType("mpeg", "mpeg", "MPEG Movie", 1.2089080285103426, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            // Keys may contain hyphens, and "mpeg-2" is a distinct record from "mpeg" above.
            // Lookups do not strip or normalize the hyphen.
            d["mpeg-2"] = new FileType("mpeg-2", "mpeg-2", "MPEG-2 Video", 0.049882528297598504, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["mpg"] = new FileType("mpg", "mpg", "MPEG Video", 0.9702316927817669, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["mpo"] = new FileType("mpo", "mpo", "Multi Picture Object File", 0, null, new[] { "raster-image" });
            d["mpp"] = new FileType("mpp", "mpp", "Microsoft Project File", 0, null, new[] { "aspose-tasks-read", "aspose-tasks-write", "project" });
            d["mpt"] = new FileType("mpt", "mpt", "Microsoft Project Template", 0, null, new[] { "aspose-tasks-read", "aspose-tasks-write", "project" });
            d["mpx"] = new FileType("mpx", "mpx", "Microsoft Exchange File Format", 0, null, new[] { "project" });
            d["mrw"] = new FileType("mrw", "mrw", "Minolta Raw Image", 0, null, new[] { "imagemagick-read", "camera" });
            d["ms3d"] = new FileType("ms3d", "ms3d", "MilkShake 3D Model", 0, null, new[] { "assimp-read", "3d" });
            d["msg"] = new FileType("msg", "msg", "Outlook Mail Message", 0, null, new[] { "email" });
            d["msi"] = new FileType("msi", "msi", "Microsoft Windows Installer Installation Package", 0.0006606957390410398, null, new[] { "7zip-read", "developer" });
            d["mslz"] = new FileType("mslz", "mslz", "MSLZ Archive", 0, null, new[] { "7zip-read", "compressed" });
            d["msp"] = new FileType("msp", "msp", "Microsoft Windows Installer Patch", 0, null, new[] { "7zip-read", "developer" });
            d["mts"] = new FileType("mts", "mts", "AVCHD Video", 0, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["mtv"] = new FileType("mtv", "mtv", "MTV Video Format File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "video" });
            d["mub"] = new FileType("mub", "mub", "ExtractNow File", 0, null, new[] { "7zip-read", "compressed" });
            d["mv4"] = new FileType("mv4", "mv4", "MPEG-4 Video", 0, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["mvg"] = new FileType("mvg", "mvg", "Magick Vector Graphics File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "vector-image" });
            d["mw"] = new FileType("mw", "mw", "MacWrite Document", 0, null, new[] { "libreoffice-writer-read", "document" });
            d["mwd"] = new FileType("mwd", "mwd", "Mariner Write Mac Classic v1.6 - v3.5", 0, null, new[] { "libreoffice-writer-read", "document" });
            d["mxf"] = new FileType("mxf", "mxf", "Material Exchange Format File", 0.10207749168184065, null, new[] { "ffmpeg-read", "video" });
            d["ndo"] = new FileType("ndo", "ndo", "3D Low-polygon Modeler", 0, null, new[] { "assimp-read", "3d" });
            d["nef"] = new FileType("nef", "nef", "Nikon Electronic Format RAW Image", 0.864850722404721, null, new[] { "imagemagick-read", "camera" });
            d["new"] = new FileType("new", "new", "Ameco Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["nff"] = new FileType("nff", "nff", "Haines Neutral File Format", 0, null, new[] { "assimp-read", "3d" });
            d["nist"] = new FileType("nist", "nist", "NIST Sphere", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["nrw"] = new FileType("nrw", "nrw", "Nikon Raw Image", 0.0056159137818488376, null, new[] { "imagemagick-read", "camera" });
            d["nsis"] = new FileType("nsis", "nsis", "Nullsoft Scriptable Install System", 0, null, new[] { "7zip-read", "compressed" });
            d["ntfs"] = new FileType("ntfs", "ntfs", "New Technology File System", 0, null, new[] { "7zip-read", "compressed" });
            // "numbers" and "numbers.zip" are independent records, and the second is tagged only
            // "compressed". Looking up "numbers" never returns the .zip record, nor the other way
            // round.
            d["numbers"] = new FileType("numbers", "numbers", "Numbers Spreadsheet File", 0.05946261651369358, null, new[] { "aspose-cells-read", "aspose-cells-write", "libreoffice-calc-read", "spreadsheet" });
            d["numbers.zip"] = new FileType("numbers.zip", "numbers.zip", "Compressed Numbers Document", 0, null, new[] { "compressed" });
            d["nupkg"] = new FileType("nupkg", "nupkg", "NuGet Package", 0, null, new[] { "7zip-read", "zip", "developer" });
            d["nut"] = new FileType("nut", "nut", "NUT Open Multimedia Container", 0, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["obj"] = new FileType("obj", "obj", "Wavefront Object", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "aspose-cad-read", "assimp-read", "assimp-write", "3d" });
            d["ocx"] = new FileType("ocx", "ocx", "ActiveX Control", 0, null, new[] { "developer" });
            d["odb"] = new FileType("odb", "odb", "OpenDocument Database", 0, null, new[] { "developer" });
            d["odd"] = new FileType("odd", "odd", "OpenDocument Drawing", 0.0003303478695205199, null, new[] { "raster-image" });
            d["odf"] = new FileType("odf", "odf", "OpenDocument Formula", 0, null, new[] { "libreoffice-math-read", "libreoffice-math-write", "math" });
            d["odg"] = new FileType("odg", "odg", "OpenDocument Drawing", 0, null, new[] { "aspose-imaging-read", "inkscape-write", "libreoffice-draw-read", "libreoffice-draw-write", "libreoffice-impress-read", "libreoffice-impress-write", "vector-image" });
            d["odm"] = new FileType("odm", "odm", "ODF Master Document", 0, null, new[] { "libreoffice-writer-read", "libreoffice-writer-write", "document" });
            d["odp"] = new FileType("odp", "odp", "OpenDocument Presentation", 0.15641971621796616, null, new[] { "aspose-slides-read", "aspose-slides-write", "libreoffice-impress-read", "libreoffice-impress-write", "msoffice-read-ppt", "msoffice-write-ppt", "zip", "presentation" });
            d["ods"] = new FileType("ods", "ods", "OpenDocument Spreadsheet", 0.2028335918855992, null, new[] { "7zip-read", "7zip-write", "aspose-cells-read", "aspose-cells-write", "aspose-pdf-write", "libreoffice-calc-read", "libreoffice-calc-write", "msoffice-read-xls", "msoffice-write-xls", "zip", "spreadsheet" });
            d["odt"] = new FileType("odt", "odt", "OpenDocument Text Document", 1.69683183179215, null, new[] { "7zip-read", "7zip-write", "aspose-words-read", "aspose-words-write", "calibre-read", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-read-doc", "msoffice-write-doc", "pandoc-read", "pandoc-write", "zip", "document" });
            d["oeb"] = new FileType("oeb", "oeb", "Open eBook File", 0.0003303478695205199, null, new[] { "calibre-write", "ebook" });
            d["off"] = new FileType("off", "off", "Object File Format", 0, null, new[] { "assimp-read", "3d" });
            d["oft"] = new FileType("oft", "oft", "Outlook File Template", 0, null, new[] { "email" });
            d["oga"] = new FileType("oga", "oga", "Ogg Vorbis Audio File", 0.02659300349640185, null, new[] { "audio" });
            d["ogex"] = new FileType("ogex", "ogex", "Open Game Engine Exchange", 0, null, new[] { "assimp-read", "3d" });
            // ogg and oga share a display name, but only ogg carries read and write tags. The tool
            // sets hold ogg and not oga.
            d["ogg"] = new FileType("ogg", "ogg", "Ogg Vorbis Audio File", 2.167577545858891, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["ogv"] = new FileType("ogv", "ogv", "Ogg Video", 0.0890287508357801, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["ogx"] = new FileType("ogx", "ogx", "Ogg Vorbis Multiplexed Media File", 0, null, new[] { "video" });
            d["olm"] = new FileType("olm", "olm", "Mac Outlook Database File", 0, null, new[] { "email" });
            d["one"] = new FileType("one", "one", "OneNote Document", 0, null, new[] { "aspose-note-read", "document" });
            d["onetoc2"] = new FileType("onetoc2", "onetoc2", "Microsoft OneNote Table of Contents File", 0, null, new[] { "document" });
            d["opus"] = new FileType("opus", "opus", "Opus Audio File", 0.6749006974304221, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["ora"] = new FileType("ora", "ora", "OpenRaster Image File", 0, null, new[] { "imagemagick-read", "raster-image" });
            d["orf"] = new FileType("orf", "orf", "Olympus Digital Camera Raw Image File", 0.0237850466054774, null, new[] { "imagemagick-read", "camera" });
            d["osm"] = new FileType("osm", "osm", "OpenStreetMap Map File", 0, null, new[] { "aspose-gis-read", "aspose-gis-write", "gis" });
            d["ost"] = new FileType("ost", "ost", "Outlook Offline Data File", 0, null, new[] { "email" });
            d["otb"] = new FileType("otb", "otb", "Nokia Over The Air Bitmap Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["otf"] = new FileType("otf", "otf", "OpenType Font", 0.3265488690210339, null, new[] { "aspose-font-read", "fontforge-read", "fontforge-write", "imagemagick-read", "font" });
            d["otg"] = new FileType("otg", "otg", "OpenDocument Graphic Template", 0, null, new[] { "aspose-imaging-read", "aspose-imaging-write", "libreoffice-draw-read", "libreoffice-draw-write", "vector-image" });
            d["oth"] = new FileType("oth", "oth", "HTML Document Template", 0, null, new[] { "libreoffice-writer-read", "libreoffice-writer-write", "document" });
            d["otm"] = new FileType("otm", "otm", "ODF Master Document Template", 0, null, new[] { "libreoffice-writer-read", "libreoffice-writer-write", "document" });
            d["otp"] = new FileType("otp", "otp", "OpenDocument Presentation Template", 0, null, new[] { "aspose-slides-read", "aspose-slides-write", "libreoffice-impress-read", "libreoffice-impress-write", "spreadsheet" });
            d["ots"] = new FileType("ots", "ots", "OpenDocument Spreadsheet Template", 0, null, new[] { "libreoffice-calc-read", "libreoffice-calc-write", "spreadsheet" });
            d["ott"] = new FileType("ott", "ott", "OpenDocument Text Document Template", 0, null, new[] { "aspose-words-read", "aspose-words-write", "libreoffice-writer-read", "libreoffice-writer-write", "document" });
            d["oxps"] = new FileType("oxps", "oxps", "Open XML Paper File", 0.407153749184041, null, new[] { "aspose-pdf-read", "aspose-pdf-write", "aspose-words-write", "zip", "document" });
            d["p65"] = new FileType("p65", "p65", "PageMaker 6.5 Document", 0, null, new[] { "libreoffice-draw-read", "document" });
            d["paf"] = new FileType("paf", "paf", "PARIS Audio File", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["pages"] = new FileType("pages", "pages", "Pages Document", 0.9882356516706353, null, new[] { "libreoffice-writer-read", "document" });
            d["pages.zip"] = new FileType("pages.zip", "pages.zip", "Compressed Pages Document", 0, null, new[] { "compressed" });
            d["pal"] = new FileType("pal", "pal", "16bit/pixel Interleaved YUV", 0.0006606957390410398, null, new[] { "raster-image" });
            d["palm"] = new FileType("palm", "palm", "Palm Pixmap file", 0.0013213914780820797, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pam"] = new FileType("pam", "pam", "Portable Arbitrary Map", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pbm"] = new FileType("pbm", "pbm", "Portable Bitmap Image", 0.005946261651369358, null, new[] { "autotrace-read", "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pcd"] = new FileType("pcd", "pcd", "Photo CD", 0.008423870672773257, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pcds"] = new FileType("pcds", "pcds", "Kodak Photo-CD", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pcl"] = new FileType("pcl", "pcl", "Printer Control Language Files", 0, null, new[] { "aspose-pdf-read", "aspose-words-write", "imagemagick-read", "imagemagick-write", "document" });
            d["pcm"] = new FileType("pcm", "pcm", "Pfaff Embroidery Design File", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["pcq"] = new FileType("pcq", "pcq", "Pfaff Embroidery Data", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["pcs"] = new FileType("pcs", "pcs", "Pfaff Embroidery File", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["pct"] = new FileType("pct", "pct", "Picture File", 0.0019820872171231194, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pcx"] = new FileType("pcx", "pcx", "Paintbrush Bitmap Image", 0.02262882906215561, null, new[] { "imagemagick-read", "imagemagick-write", "uniconvertor-read", "raster-image" });
            d["pdb"] = new FileType("pdb", "pdb", "Palm Desktop Database File", 0, null, new[] { "calibre-read", "calibre-write", "imagemagick-read", "imagemagick-write", "libreoffice-writer-read", "ebook" });
            // Two definitions. The first pattern is ten hex digits, five bytes, at offset 0. The
            // second is sixteen digits: three bytes followed by those same ten digits. It is the
            // first pattern shifted three bytes later, at offsets 3 to 7. The tag array lists 34
            // strings.
            d["pdf"] = new FileType("pdf", "pdf", "Portable Document Format File", 622.764205619085, new()
                {
                    new("Adobe Portable Document Format", new()
                    {
                        new("255044462D", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    }),
                    new("Adobe Portable Document Format (UTF-8)", new()
                    {
                        new("EFBBBF255044462D", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "aspose-3d-read", "aspose-3d-write", "aspose-cad-write", "aspose-cells-write", "aspose-diagram-write", "aspose-imaging-write", "aspose-note-write", "aspose-page-eps-write", "aspose-page-xps-write", "aspose-pdf-read", "aspose-pdf-write", "aspose-psd-write", "aspose-pub-write", "aspose-slides-write", "aspose-svg-write", "aspose-tasks-write", "aspose-words-read", "aspose-words-write", "calibre-read", "calibre-write", "imagemagick-read", "imagemagick-write", "inkscape-read", "inkscape-write", "libreoffice-calc-write", "libreoffice-draw-write", "libreoffice-impress-write", "libreoffice-writer-write", "msoffice-write-doc", "msoffice-write-ppt", "pdf2htmlex-read", "photopea-write", "uniconvertor-write", "document" });
            d["pec"] = new FileType("pec", "pec", "Brother/Babylock/Bernina Home Embroidery Format", 0, null, new[] { "pyembroidery-read", "pyembroidery-write", "embroidery" });
            // A camera-raw record with a large fourth argument and just two tags. No member of
            // this class turns the number into anything, so lookups treat it like every
            // zero-valued neighbour.
            d["pef"] = new FileType("pef", "pef", "Pentax Electronic File", 34.293742682794694, null, new[] { "imagemagick-read", "camera" });
            d["pes"] = new FileType("pes", "pes", "Brother Embroidery Format", 0.002973130825684679, null, new[] { "imagemagick-read", "pyembroidery-read", "pyembroidery-write", "embroidery" });
            d["pfa"] = new FileType("pfa", "pfa", "Printer Font ASCII File", 0.0014865654128423395, null, new[] { "fontforge-read", "fontforge-write", "imagemagick-read", "font" });
            d["pfb"] = new FileType("pfb", "pfb", "Printer Font Binary File", 0.0115621754332182, null, new[] { "fontforge-read", "fontforge-write", "imagemagick-read", "font" });
            d["pfm"] = new FileType("pfm", "pfm", "Printer Font Metrics File", 0.003303478695205199, null, new[] { "imagemagick-read", "imagemagick-write", "font" });
            d["pgm"] = new FileType("pgm", "pgm", "Portable Gray Map Image", 0.024280568409758212, null, new[] { "autotrace-read", "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pgx"] = new FileType("pgx", "pgx", "Hopedot VOS Data File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "disk-image" });
            d["phb"] = new FileType("phb", "phb", "PHB Brother ULT Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["phc"] = new FileType("phc", "phc", "Home Embroidery Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["php"] = new FileType("php", "php", "PHP Source Code File", 0, null, new[] { "developer" });
            d["pic"] = new FileType("pic", "pic", "Generic Picture File", 0, null, new[] { "raster-image" });
            d["picon"] = new FileType("picon", "picon", "Dreambox Picon File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pict"] = new FileType("pict", "pict", "Picture File", 0.8156288898461637, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pix"] = new FileType("pix", "pix", "PCI Geomatics Database File", 0.00016517393476025996, null, new[] { "imagemagick-read", "other" });
            d["pjpeg"] = new FileType("pjpeg", "pjpeg", "Progressive JPEG Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pjpg"] = new FileType("pjpg", "pjpg", "Progressive JPEG Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pk3"] = new FileType("pk3", "pk3", "Quake 3 Engine Game Data File", 0, null, new[] { "assimp-read", "3d" });
            d["plasma"] = new FileType("plasma", "plasma", "Plasma Fractal Image", 0, null, new[] { "raster-image" });
            d["plt"] = new FileType("plt", "plt", "AutoCAD Plotter Document", 0, null, new[] { "aspose-cad-read", "autotrace-write", "inkscape-read", "uniconvertor-read", "uniconvertor-write", "vector-image" });
            d["ply"] = new FileType("ply", "ply", "Standford Polygon Library", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "assimp-read", "assimp-write", "3d" });
            d["pm"] = new FileType("pm", "pm", "Unix XV Graphic File", 0, null, new[] { "libreoffice-draw-read", "raster-image" });
            d["pm6"] = new FileType("pm6", "pm6", "PageMaker 6.0 Document", 0, null, new[] { "libreoffice-draw-read", "document" });
            d["pmd"] = new FileType("pmd", "pmd", "PageMaker Document", 0, null, new[] { "libreoffice-draw-read", "document" });
            d["pml"] = new FileType("pml", "pml", "Palm Markup Language", 0, null, new[] { "calibre-read", "ebook" });
            d["pmlz"] = new FileType("pmlz", "pmlz", "Zipped Palm Markup Language ebook", 0, null, new[] { "calibre-write", "ebook" });
            d["pmx"] = new FileType("pmx", "pmx", "MikuMikuDance Model File", 0, null, new[] { "assimp-read", "3d" });
            // One pattern of 32 hex digits, sixteen bytes, at offset 0. It constrains offsets 0
            // through 15 in a single step, with no second definition to fall back on.
            d["png"] = new FileType("png", "png", "Portable Network Graphic", 40.864526981492595, new()
                {
                    new("Portable Network Graphics", new()
                    {
                        new("89504E470D0A1A0A0000000D49484452", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "aspose-cad-write", "aspose-cells-images-write", "aspose-diagram-write", "aspose-imaging-read", "aspose-imaging-write", "aspose-note-write", "aspose-page-eps-write", "aspose-page-xps-write", "aspose-pdf-images-read", "aspose-pdf-images-write", "aspose-psd-write", "aspose-slides-images-write", "aspose-svg-write", "aspose-tasks-write", "aspose-words-images-read", "aspose-words-images-write", "imagemagick-read", "imagemagick-write", "inkscape-write", "msoffice-write-doc-images", "msoffice-write-ppt-images", "photopea-write", "raster-image-alpha", "uniconvertor-read", "uniconvertor-write", "raster-image" });
            // The png00 to png64 keys repeat png's display name but pass null detector data and
            // carry three tags each. GetName returns the same string for all of them. Only png's
            // own record has patterns.
            d["png00"] = new FileType("png00", "png00", "Portable Network Graphic", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["png24"] = new FileType("png24", "png24", "Portable Network Graphic", 0.00016517393476025996, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["png32"] = new FileType("png32", "png32", "Portable Network Graphic", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["png48"] = new FileType("png48", "png48", "Portable Network Graphic", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["png64"] = new FileType("png64", "png64", "Portable Network Graphic", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["png8"] = new FileType("png8", "png8", "Portable Network Graphic", 0.00016517393476025996, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pnm"] = new FileType("pnm", "pnm", "Portable Any Map Image", 0.005285565912328319, null, new[] { "autotrace-read", "imagemagick-read", "imagemagick-write", "raster-image" });
            d["pns"] = new FileType("pns", "pns", "PNG Stereo Image", 0, null, new[] { "raster-image" });
            d["pot"] = new FileType("pot", "pot", "PowerPoint Template", 0.003633826564725719, null, new[] { "aspose-slides-read", "aspose-slides-write", "libreoffice-impress-read", "libreoffice-impress-write", "msoffice-read-ppt", "presentation" });
            d["potm"] = new FileType("potm", "potm", "PowerPoint Open XML Macro-Enabled Presentation Template", 0, null, new[] { "aspose-slides-read", "aspose-slides-write", "libreoffice-impress-read", "libreoffice-impress-write", "msoffice-read-ppt", "presentation" });
            d["potx"] = new FileType("potx", "potx", "PowerPoint Open XML Presentation Template", 0.006606957390410398, null, new[] { "aspose-slides-read", "aspose-slides-write", "libreoffice-impress-read", "libreoffice-impress-write", "msoffice-read-ppt", "presentation" });
            d["ppm"] = new FileType("ppm", "ppm", "Portable Pixmap Image", 0.09596605609571103, null, new[] { "autotrace-read", "dcraw-write", "imagemagick-read", "imagemagick-write", "photopea-write", "uniconvertor-read", "raster-image" });
            d["ppmd"] = new FileType("ppmd", "ppmd", "ExtractNow File", 0, null, new[] { "7zip-read", "compressed" });
            d["pps"] = new FileType("pps", "pps", "PowerPoint Slide Show", 0.06375713881746034, null, new[] { "aspose-slides-read", "aspose-slides-write", "libreoffice-impress-read", "libreoffice-impress-write", "msoffice-read-ppt", "msoffice-write-ppt", "presentation" });
            d["ppsm"] = new FileType("ppsm", "ppsm", "PowerPoint Open XML Macro-Enabled Slide Show", 0.004790044108047538, null, new[] { "aspose-slides-read", "aspose-slides-write", "msoffice-read-ppt", "presentation" });
            d["ppsx"] = new FileType("ppsx", "ppsx", "PowerPoint Open XML Slide Show", 0.12255905959211288, null, new[] { "aspose-slides-read", "aspose-slides-write", "libreoffice-impress-read", "libreoffice-impress-write", "msoffice-read-ppt", "msoffice-write-ppt", "zip", "presentation" });
            // ppt's tag array starts with an archive tool's read string and ends in
            // "presentation". The record therefore joins that archive tool's read set as well as
            // the presentation category.
            d["ppt"] = new FileType("ppt", "ppt", "PowerPoint Presentation", 12.786114289791723, null, new[] { "7zip-read", "aspose-slides-read", "aspose-slides-write", "libreoffice-impress-read", "msoffice-read-ppt", "msoffice-write-ppt", "presentation" });
            d["pptm"] = new FileType("pptm", "pptm", "PowerPoint Open XML Macro-Enabled Presentation", 0.02708852530068263, null, new[] { "aspose-slides-read", "aspose-slides-write", "libreoffice-impress-read", "libreoffice-impress-write", "msoffice-read-ppt", "presentation" });
            d["pptx"] = new FileType("pptx", "pptx", "PowerPoint Open XML Presentation", 1.6390209546260592, null, new[] { "aspose-cells-write", "aspose-pdf-write", "aspose-slides-read", "aspose-slides-write", "libreoffice-impress-read", "libreoffice-impress-write", "msoffice-read-ppt", "msoffice-write-ppt", "zip", "presentation" });
            // A single record mixes an ebook read tag, audio read and write tags, and the category
            // "3d". Tags puts its Id into each of those four sets independently, because GroupBy
            // only compares the strings.
            d["prc"] = new FileType("prc", "prc", "Psion Record", 0.036998961386298226, null, new[] { "calibre-read", "sox-read", "sox-write", "3d" });
            d["prj"] = new FileType("prj", "prj", "3D Studio Project", 0, null, new[] { "assimp-read", "3d" });
            d["ps"] = new FileType("ps", "ps", "PostScript File", 0.19407937334330544, null, new[] { "aspose-page-eps-write", "aspose-page-read", "aspose-pdf-read", "aspose-words-write", "imagemagick-read", "imagemagick-write", "inkscape-read", "inkscape-write", "vector-image" });
            d["ps2"] = new FileType("ps2", "ps2", "Level II PostScript File", 0.03270443908253147, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["ps3"] = new FileType("ps3", "ps3", "Level III PostScript File", 0.024610916279278732, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["psb"] = new FileType("psb", "psb", "Photoshop Large Document Format", 0.04426661451574967, null, new[] { "aspose-psd-read", "aspose-psd-write", "imagemagick-read", "imagemagick-write", "photopea-write", "raster-image-alpha", "raster-image" });
            d["psd"] = new FileType("psd", "psd", "Adobe Photoshop Document", 1.513488764208262, null, new[] { "aspose-cad-write", "aspose-imaging-write", "aspose-psd-read", "aspose-psd-write", "imagemagick-read", "imagemagick-write", "photopea-write", "raster-image-alpha", "uniconvertor-read", "raster-image" });
            d["pst"] = new FileType("pst", "pst", "Outlook Personal Storage File", 0, null, new[] { "email" });
            d["psw"] = new FileType("psw", "psw", "Pocket Word", 0, null, new[] { "libreoffice-writer-read", "document" });
            d["pt3"] = new FileType("pt3", "pt3", "PostScript Type 3", 0, null, new[] { "fontforge-read", "fontforge-write", "font" });
            d["ptif"] = new FileType("ptif", "ptif", "Pyramid Encoded TIFF File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["ptiff"] = new FileType("ptiff", "ptiff", "Pyramid\u00A0encoded\u00A0TIFF", 0, null, new[] { "raster-image" });
            d["pub"] = new FileType("pub", "pub", "Publisher Document", 0, null, new[] { "aspose-pub-read", "libreoffice-draw-read", "document" });
            d["pvf"] = new FileType("pvf", "pvf", "Portable Voice Format", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["pwp"] = new FileType("pwp", "pwp", "PhotoWorks Image", 0.9139073810285182, null, new[] { "imagemagick-read", "raster-image" });
            d["py"] = new FileType("py", "py", "Python Script", 0, null, new[] { "developer" });
            d["q3o"] = new FileType("q3o", "q3o", "Quick3D Model", 0, null, new[] { "assimp-read", "3d" });
            d["q3s"] = new FileType("q3s", "q3s", "Quick3D Scene", 0, null, new[] { "assimp-read", "3d" });
            d["qcow"] = new FileType("qcow", "qcow", "QEMU Copy On Write Disk Image", 0, null, new[] { "7zip-read", "disk-image" });
            d["qcow2"] = new FileType("qcow2", "qcow2", "QEMU Copy-On-Write Data", 0, null, new[] { "7zip-read", "compressed" });
            d["qix"] = new FileType("qix", "qix", "Spatial Index File", 0, null, new[] { "gis" });
            d["qt"] = new FileType("qt", "qt", "Apple QuickTime Movie", 0, null, new[] { "video" });
            d["qxd"] = new FileType("qxd", "qxd", "QuarkXPress Document", 0, null, new[] { "libreoffice-draw-read", "document" });
            d["qxt"] = new FileType("qxt", "qxt", "QuarkXPress Template", 0, null, new[] { "libreoffice-draw-read", "document" });
            d["ra"] = new FileType("ra", "ra", "Real Audio", 0.007102479194691178, null, new[] { "audio" });
            d["raf"] = new FileType("raf", "raf", "Fuji RAW Image", 0.024941264148799252, null, new[] { "imagemagick-read", "camera" });
            d["ram"] = new FileType("ram", "ram", "Real Audio Metadata File", 0, null, new[] { "audio" });
            // rar carries both "compressed-password" and "compressed", like 7z and zip.
            // Tags.Value["compressed-password"] therefore holds at least those three Ids.
            d["rar"] = new FileType("rar", "rar", "WinRAR Compressed Archive", 0.8693104186432481, null, new[] { "7zip-read", "aspose-zip-read", "compressed-password", "compressed" });
            d["ras"] = new FileType("ras", "ras", "SUN Rasterfile", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["raw"] = new FileType("raw", "raw", "Raw Image Data File", 0.3709806574715438, null, new[] { "imagemagick-read", "camera" });
            d["rb"] = new FileType("rb", "rb", "Rocket eBook", 0.0013213914780820797, null, new[] { "calibre-read", "calibre-write", "ebook" });
            d["rgb"] = new FileType("rgb", "rgb", "RGB Bitmap", 0.1669908480426228, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["rgba"] = new FileType("rgba", "rgba", "RGB Bitmap", 0.048891484689036944, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["rgbo"] = new FileType("rgbo", "rgbo", "Raw red, green, blue, and opacity samples", 0, null, new[] { "imagemagick-read", "imagemagick-write", "other" });
            d["rgf"] = new FileType("rgf", "rgf", "LEGO Mindstorms EV3 Robot Graphics File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["rla"] = new FileType("rla", "rla", "Run-Length Encoded, version A", 0, null, new[] { "imagemagick-read", "raster-image" });
            d["rle"] = new FileType("rle", "rle", "Run Length Encoded Bitmap", 0.0004955218042807798, null, new[] { "imagemagick-read", "raster-image" });
            d["rll"] = new FileType("rll", "rll", "Microsoft Resource Library", 0, null, new[] { "developer" });
            d["rm"] = new FileType("rm", "rm", "RealMedia File", 0.04509248418955096, null, new[] { "video" });
            d["rmf"] = new FileType("rmf", "rmf", "Raw Media Format", 0, null, new[] { "imagemagick-read", "camera" });
            d["rmvb"] = new FileType("rmvb", "rmvb", "RealMedia Variable Bit Rate File", 0.058141225035611505, null, new[] { "video" });
            d["rpm"] = new FileType("rpm", "rpm", "Red Hat Package Manager File", 0.0019820872171231194, null, new[] { "7zip-read", "compressed" });
            d["rst"] = new FileType("rst", "rst", "reStructuredText File", 0.006276609520889878, null, new[] { "pandoc-read", "pandoc-write", "document" });
            // rtf has a pandoc write tag but no pandoc read tag, while txt further down carries
            // both. Membership in each direction is listed per record, so the write set includes
            // rtf and the read set does not.
            d["rtf"] = new FileType("rtf", "rtf", "Rich Text Format File", 0.8674935053608852, null, new[] { "aspose-words-read", "aspose-words-write", "calibre-read", "calibre-write", "libreoffice-calc-read", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-read-doc", "msoffice-write-doc", "msoffice-write-ppt", "pandoc-write", "document" });
            d["rv"] = new FileType("rv", "rv", "RealVideo File", 0, null, new[] { "video" });
            d["rvm"] = new FileType("rvm", "rvm", "AVEVA Plant Design Management System Model", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "3d" });
            d["rw2"] = new FileType("rw2", "rw2", "Panasonic Lumix Raw Image", 0.03386065662585329, null, new[] { "imagemagick-read", "camera" });
            d["rz"] = new FileType("rz", "rz", "Rzip Compressed File", 0, null, new[] { "compressed" });
            d["sbv"] = new FileType("sbv", "sbv", "SubViewer", 0, null, new[] { "subtitles" });
            d["scap"] = new FileType("scap", "scap", "EFI Firmware File", 0, null, new[] { "7zip-read", "firmware" });
            d["scn"] = new FileType("scn", "scn", "Softimage XSI 3D Scene", 0, null, new[] { "assimp-read", "3d" });
            d["scss"] = new FileType("scss", "scss", "Sass Cascading Style Sheet", 0, null, new[] { "developer" });
            d["sct"] = new FileType("sct", "sct", "Windows Scriptlet", 0, null, new[] { "imagemagick-read", "developer" });
            d["sd2"] = new FileType("sd2", "sd2", "Sound Designer II File", 0.0013213914780820797, null, new[] { "sox-read", "sox-write", "audio" });
            d["sda"] = new FileType("sda", "sda", "StarOffice Drawing", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["sdc"] = new FileType("sdc", "sdc", "StarOffice Spreadsheet", 0.00016517393476025996, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["sdd"] = new FileType("sdd", "sdd", "StarOffice Presentation", 0, null, new[] { "libreoffice-impress-read", "presentation" });
            d["sdw"] = new FileType("sdw", "sdw", "StarOffice Text File", 0.0004955218042807798, null, new[] { "libreoffice-writer-read", "document" });
            d["sew"] = new FileType("sew", "sew", "Janome (New Home) Sewing Machine Stitch File", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["sf2"] = new FileType("sf2", "sf2", "SoundFont 2 Sound Bank", 0.005781087716609098, null, new[] { "audio" });
            d["sf3"] = new FileType("sf3", "sf3", "Sound Font 3", 0, null, new[] { "audio" });
            d["sfark"] = new FileType("sfark", "sfark", "sfArk Audio File", 0.005781087716609098, null, new[] { "compressed" });
            d["sfd"] = new FileType("sfd", "sfd", "Sofdec Dreamcast Movie", 0.0014865654128423395, null, new[] { "fontforge-read", "fontforge-write", "video" });
            d["sfw"] = new FileType("sfw", "sfw", "Seattle FilmWorks Image", 0.028409916778764713, null, new[] { "imagemagick-read", "raster-image" });
            d["sgi"] = new FileType("sgi", "sgi", "Silicon Graphics Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["sgml"] = new FileType("sgml", "sgml", "Standard Generalized Markup Language File", 0, null, new[] { "developer" });
            d["shn"] = new FileType("shn", "shn", "Shorten Compressed Audio File", 0.006772131325170658, null, new[] { "ffmpeg-read", "audio" });
            d["shp"] = new FileType("shp", "shp", "ESRI Shapefile", 0, null, new[] { "gis" });
            d["shv"] = new FileType("shv", "shv", "Husqvarna Viking Designer Embroidery Design File", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["shx"] = new FileType("shx", "shx", "Shapefile Index File", 0, null, new[] { "gis" });
            d["sib"] = new FileType("sib", "sib", "Silo 3D Model", 0, null, new[] { "assimp-read", "3d" });
            d["sid"] = new FileType("sid", "sid", "MrSID Image", 0, null, new[] { "mrsid-read", "raster-image" });
            d["sif"] = new FileType("sif", "sif", "Salary Information File", 0, null, new[] { "aspose-cells-read", "aspose-cells-write", "accounting" });
            d["six"] = new FileType("six", "six", "DEC SIXEL Graphics Format", 0.00016517393476025996, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["sixel"] = new FileType("sixel", "sixel", "DEC SIXEL Graphics Format", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["sk"] = new FileType("sk", "sk", "Sketch/Skencil format", 0, null, new[] { "autotrace-write", "inkscape-read", "uniconvertor-read", "uniconvertor-write", "other" });
            d["sk1"] = new FileType("sk1", "sk1", "sK1 Vector Graphic File", 0, null, new[] { "inkscape-read", "uniconvertor-read", "uniconvertor-write", "vector-image" });
            d["sk2"] = new FileType("sk2", "sk2", "sK1 2.x Vector Graphic File", 0, null, new[] { "uniconvertor-read", "uniconvertor-write", "vector-image" });
            // sketch shares the "ux" category and a single read tag with figma and xd. In this
            // table those three are the only records tagged "ux", so Tags.Value["ux"] holds
            // exactly their three Ids.
            d["sketch"] = new FileType("sketch", "sketch", "Sketch Drawing", 0, null, new[] { "photopea-read", "ux" });
            d["slk"] = new FileType("slk", "slk", "Symbolic Link File", 0, null, new[] { "libreoffice-calc-read", "libreoffice-calc-write", "spreadsheet" });
            d["sln"] = new FileType("sln", "sln", "Asterisk PBX", 0.0013213914780820797, null, new[] { "sox-read", "sox-write", "audio" });
            d["smi"] = new FileType("smi", "smi", "Synchronized Accessible Media Interchange", 0, null, new[] { "subtitles" });
            d["smil"] = new FileType("smil", "smil", "SMIL Presentation File", 0, null, new[] { "video" });
            // The first pattern is 36 hex digits, eighteen bytes, covering offsets 0 through 17.
            // The single-byte second pattern sits at offset 19, so offset 18 is not constrained by
            // this definition.
            d["smp"] = new FileType("smp", "smp", "Turtle Beach SampleVision Files", 0.003964174434246239, new()
                {
                    new("Turtle Beach SampleVision Audio", new()
                    {
                        new("534F554E442053414D504C45204441544120", 0, FileTypeDetectorDefinition.PositionOrigin.BOF),
                        new("2E", 19, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "sox-read", "sox-write", "audio" });
            // The key "smp-1" differs from its second argument "smp", which the smp record above
            // also passes. This entry adds a trailing true that the entries around it omit, so it
            // calls a different constructor overload or sets an optional parameter that the others
            // leave at its default.
            d["smp-1"] = new FileType("smp-1", "smp", "SMP Audio File", 0, null, new[] { "audio" }, true);
            d["snb"] = new FileType("snb", "snb", "Shanda Bambook", 0, null, new[] { "calibre-read", "calibre-write", "ebook" });
            d["snd"] = new FileType("snd", "snd", "Sound File", 0.005946261651369358, null, new[] { "sox-read", "sox-write", "audio" });
            d["sndr"] = new FileType("sndr", "sndr", "Sounder sound file", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["sndt"] = new FileType("sndt", "sndt", "Sound file (SndTool)", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["sou"] = new FileType("sou", "sou", "SBStudio II Sound File", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["sph"] = new FileType("sph", "sph", "NIST SPHERE Audio File", 0.0003303478695205199, null, new[] { "sox-read", "sox-write", "audio" });
            d["spx"] = new FileType("spx", "spx", "Ogg Vorbis Speex File", 0.003633826564725719, null, new[] { "audio" });
            d["sql"] = new FileType("sql", "sql", "Structured Query Language Data File", 0, null, new[] { "developer" });
            d["squashfs"] = new FileType("squashfs", "squashfs", "Squashfs-Tools Disk Image", 0, null, new[] { "7zip-read", "disk-image" });
            d["sr2"] = new FileType("sr2", "sr2", "Sony RAW Image", 0.0003303478695205199, null, new[] { "imagemagick-read", "camera" });
            // The single pattern here is byte-for-byte the first dng pattern at the same offset.
            // The detector data for srf is therefore a subset of dng's.
            d["srf"] = new FileType("srf", "srf", "Sony Raw Format", 0.0003303478695205199, new()
                {
                    new("Sony digital camera RAW image", new()
                    {
                        new("49492A00", 0, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "imagemagick-read", "camera" });
            d["srt"] = new FileType("srt", "srt", "SubRip", 0, null, new[] { "subtitles" });
            d["ssa"] = new FileType("ssa", "ssa", "SubStation Alpha", 0, null, new[] { "subtitles" });
            d["stc"] = new FileType("stc", "stc", "StarOffice Calc Spreadsheet Template", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["std"] = new FileType("std", "std", "Apache OpenOffice Drawing Template", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            d["sti"] = new FileType("sti", "sti", "StarOffice Presentation Template", 0, null, new[] { "libreoffice-impress-read", "spreadsheet" });
            d["stl"] = new FileType("stl", "stl", "Stereolithography", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "aspose-cad-read", "assimp-read", "assimp-write", "3d" });
            d["stp"] = new FileType("stp", "stp", "STEP", 0, null, new[] { "assimp-read", "assimp-write", "3d" });
            d["stw"] = new FileType("stw", "stw", "OpenOffice.org 1.0 Text Document Template", 0, null, new[] { "libreoffice-writer-read", "document" });
            d["stx"] = new FileType("stx", "stx", "DataStitch Embroidery Design", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["sub"] = new FileType("sub", "sub", "MicroDVD SUB", 0, null, new[] { "subtitles" });
            d["sun"] = new FileType("sun", "sun", "Sun Raster Graphic File", 0.0003303478695205199, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            // svg carries 22 tags, including an embroidery tool's read tag, next to its
            // "vector-image" category. Tags places the Id in every one of those sets regardless of
            // how the strings relate to each other.
            d["svg"] = new FileType("svg", "svg", "Scalable Vector Graphics File", 5.3615459223180375, null, new[] { "aspose-cad-write", "aspose-cells-images-write", "aspose-diagram-write", "aspose-imaging-read", "aspose-imaging-write", "aspose-pdf-read", "aspose-pdf-write", "aspose-svg-read", "aspose-tasks-write", "aspose-words-write", "autotrace-write", "fontforge-read", "fontforge-write", "imagemagick-read", "imagemagick-write", "inkscape-read", "inkscape-write", "photopea-write", "pyembroidery-read", "uniconvertor-read", "uniconvertor-write", "vector-image" });
            d["svgz"] = new FileType("svgz", "svgz", "Compressed SVG File", 0.006111435586129618, null, new[] { "aspose-imaging-read", "aspose-imaging-write", "aspose-pdf-write", "imagemagick-read", "inkscape-read", "uniconvertor-read", "uniconvertor-write", "vector-image" });
            d["svm"] = new FileType("svm", "svm", "OpenOffice.org 1.0 Formula", 0, null, new[] { "math" });
            d["swf"] = new FileType("swf", "swf", "Shockwave Flash Movie", 0.3770920930576735, null, new[] { "aspose-diagram-write", "aspose-slides-write", "ffmpeg-read", "video" });
            d["swm"] = new FileType("swm", "swm", "Split Windows Imaging Format File", 0, null, new[] { "7zip-read", "7zip-write", "disk-image" });
            d["sxc"] = new FileType("sxc", "sxc", "StarOffice Calc Spreadsheet", 0, null, new[] { "aspose-cells-read", "aspose-cells-write", "libreoffice-calc-read", "spreadsheet" });
            d["sxd"] = new FileType("sxd", "sxd", "OpenOffice.org 1.0 Drawing", 0, null, new[] { "libreoffice-draw-read", "libreoffice-impress-read", "vector-image" });
            d["sxg"] = new FileType("sxg", "sxg", "OpenOffice.org 1.0 Master Document", 0, null, new[] { "libreoffice-writer-read", "document" });
            d["sxi"] = new FileType("sxi", "sxi", "StarOffice Impress Presentation", 0, null, new[] { "libreoffice-impress-read", "presentation" });
            d["sxm"] = new FileType("sxm", "sxm", "OpenOffice.org 1.0 Formula", 0, null, new[] { "libreoffice-math-read", "libreoffice-math-write", "math" });
            d["sxw"] = new FileType("sxw", "sxw", "StarOffice Writer Document", 0.010240783955136118, null, new[] { "libreoffice-writer-read", "libreoffice-writer-write", "document" });
            d["sylk"] = new FileType("sylk", "sylk", "Microsoft Symbolic Link File", 0, null, new[] { "libreoffice-calc-read", "libreoffice-calc-write", "spreadsheet" });
            d["sys"] = new FileType("sys", "sys", "Windows System File", 0, null, new[] { "developer" });
            d["t11"] = new FileType("t11", "t11", "Type11 (CID 2)", 0, null, new[] { "fontforge-read", "fontforge-write", "other" });
            d["t42"] = new FileType("t42", "t42", "Type 42 Font File", 0, null, new[] { "fontforge-read", "fontforge-write", "font" });
            d["tab"] = new FileType("tab", "tab", "Tab-Separated Values", 0, null, new[] { "aspose-gis-read", "aspose-gis-write", "libreoffice-calc-read", "libreoffice-calc-write", "libreoffice-writer-read", "libreoffice-writer-write", "database" });
            d["tak"] = new FileType("tak", "tak", "Tom's lossless Audio Kompressor", 0.0037990004994859785, null, new[] { "ffmpeg-read", "audio" });
            d["tap"] = new FileType("tap", "tap", "Embroidery File", 0, null, new[] { "pyembroidery-read", "embroidery" });
            // tar is tagged "other", while tar.7z, tar.bz2 and the other compound tar keys below
            // end in "compressed". Tags.Value["compressed"] does not contain tar.
            d["tar"] = new FileType("tar", "tar", "Consolidated Unix File Archive", 0.07036409620787074, null, new[] { "7zip-read", "7zip-write", "other" });
            d["tar.7z"] = new FileType("tar.7z", "tar.7z", "Compressed Archive File", 0, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["tar.bz"] = new FileType("tar.bz", "tar.bz", "Compressed Archive File", 0, null, new[] { "compressed" });
            d["tar.bz2"] = new FileType("tar.bz2", "tar.bz2", "Compressed Tarball File", 0, null, new[] { "7zip-read", "7zip-write", "compressed" });
            // Compound keys such as "tar.gz" are stored as one string. A caller holding a file
            // name must pass "tar.gz" itself to reach this record, because passing "gz" returns
            // the separate gz record instead.
            d["tar.gz"] = new FileType("tar.gz", "tar.gz", "Compressed Tarball File", 0.038981048603421345, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["tar.lz"] = new FileType("tar.lz", "tar.lz", "Lzip Compressed Tarball", 0, null, new[] { "compressed" });
            d["tar.lzma"] = new FileType("tar.lzma", "tar.lzma", "LZMA Compressed Tarball", 0, null, new[] { "7zip-read", "compressed" });
            d["tar.lzo"] = new FileType("tar.lzo", "tar.lzo", "LZOP Compressed Tarball", 0, null, new[] { "compressed" });
            d["tar.xz"] = new FileType("tar.xz", "tar.xz", "XZ Compressed Tar Archive", 0, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["tar.z"] = new FileType("tar.z", "tar.z", "Zipped Tarball File", 0, null, new[] { "7zip-read", "compressed" });
            d["taz"] = new FileType("taz", "taz", "Tar Zipped File", 0, null, new[] { "7zip-read", "compressed" });
            d["tbf"] = new FileType("tbf", "tbf", "Tajima Binary Embroidery Stitch File Format", 0, null, new[] { "pyembroidery-read", "embroidery" });
            d["tbz"] = new FileType("tbz", "tbz", "Bzip Compressed Tar Archive", 0, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["tbz2"] = new FileType("tbz2", "tbz2", "Tar BZip 2 Compressed File", 0, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["tcr"] = new FileType("tcr", "tcr", "Psion Series 3 eBook File", 0.0006606957390410398, null, new[] { "calibre-read", "calibre-write", "ebook" });
            d["ter"] = new FileType("ter", "ter", "Terragen\u00A0Terrain\u00A0File", 0, null, new[] { "assimp-read", "3d" });
            d["tex"] = new FileType("tex", "tex", "LaTeX Source Document", 0.02989648219160705, null, new[] { "aspose-pdf-read", "aspose-pdf-write", "pandoc-read", "pandoc-write", "document" });
            d["tga"] = new FileType("tga", "tga", "Targa Graphic", 0.15443762900084307, null, new[] { "aspose-imaging-read", "aspose-imaging-write", "autotrace-read", "imagemagick-read", "imagemagick-write", "photopea-write", "raster-image" });
            d["tgz"] = new FileType("tgz", "tgz", "Gzipped Tar File", 0.027584047104963413, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["thm"] = new FileType("thm", "thm", "Video Thumbnail File", 0, null, new[] { "raster-image" });
            d["tif"] = new FileType("tif", "tif", "Tagged Image", 2.2942659538200108, null, new[] { "aspose-diagram-write", "aspose-imaging-read", "aspose-imaging-write", "aspose-note-write", "aspose-page-eps-write", "aspose-page-xps-write", "aspose-pdf-images-read", "aspose-pdf-images-write", "aspose-slides-images-write", "aspose-svg-write", "aspose-tasks-write", "aspose-words-images-read", "aspose-words-images-write", "dcraw-write", "imagemagick-read", "imagemagick-write", "mrsid-write", "msoffice-write-doc-images", "msoffice-write-ppt-images", "photopea-write", "raster-image-alpha", "raster-image" });
            // tif and tiff have different display names and tag arrays of 22 and 26 strings. Four
            // Tags sets contain tiff and not tif, and none contain tif alone.
            d["tiff"] = new FileType("tiff", "tiff", "Tagged Image File Format", 3.1511883273562393, null, new[] { "aspose-cad-write", "aspose-cells-images-write", "aspose-diagram-write", "aspose-imaging-read", "aspose-imaging-write", "aspose-note-write", "aspose-page-eps-write", "aspose-page-xps-write", "aspose-pdf-images-read", "aspose-pdf-images-write", "aspose-psd-write", "aspose-slides-images-write", "aspose-svg-write", "aspose-tasks-write", "aspose-words-images-read", "aspose-words-images-write", "dcraw-write", "imagemagick-read", "imagemagick-write", "mrsid-write", "msoffice-write-doc-images", "msoffice-write-ppt-images", "photopea-write", "raster-image-alpha", "uniconvertor-read", "raster-image" });
            d["tim"] = new FileType("tim", "tim", "PSX TIM", 0, null, new[] { "imagemagick-read", "raster-image" });
            d["tm2"] = new FileType("tm2", "tm2", "PlayStation 2 (PS2) TIM2", 0, null, new[] { "imagemagick-read", "raster-image" });
            d["tnef"] = new FileType("tnef", "tnef", "Transport Neutral Encapsulation Format", 0, null, new[] { "email" });
            d["tod"] = new FileType("tod", "tod", "JVC Everio Video Capture File", 0.003303478695205199, null, new[] { "video" });
            d["topojson"] = new FileType("topojson", "topojson", "TopoJSON", 0, null, new[] { "aspose-gis-read", "aspose-gis-write", "gis" });
            d["ts"] = new FileType("ts", "ts", "Video Transport Stream File", 0.24561364098850652, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["tsv"] = new FileType("tsv", "tsv", "Tab-Separated Values", 0, null, new[] { "aspose-cells-read", "aspose-cells-write", "libreoffice-calc-read", "libreoffice-calc-write", "libreoffice-writer-read", "libreoffice-writer-write", "database" });
            d["tta"] = new FileType("tta", "tta", "True Audio File", 0.0034686526299654587, null, new[] { "audio" });
            d["ttc"] = new FileType("ttc", "ttc", "TrueType Font Collection", 0, null, new[] { "aspose-font-read", "fontforge-read", "fontforge-write", "imagemagick-read", "font" });
            d["ttf"] = new FileType("ttf", "ttf", "TrueType Font", 0.47983028047855514, null, new[] { "aspose-font-read", "aspose-font-write", "fontforge-read", "fontforge-write", "imagemagick-read", "font" });
            // txt carries fifteen tags, including read and write strings for three document tools,
            // and ends in "document". It is therefore in Tags.Value["document"] and not in
            // Tags.Value["developer"], unlike csv.
            d["txt"] = new FileType("txt", "txt", "Text File", 1.4508878429341234, null, new[] { "aspose-cells-read", "aspose-cells-write", "aspose-pdf-read", "aspose-words-read", "aspose-words-write", "calibre-read", "calibre-write", "libreoffice-calc-read", "libreoffice-calc-write", "libreoffice-writer-read", "libreoffice-writer-write", "msoffice-write-doc", "pandoc-read", "pandoc-write", "document" });
            d["txtz"] = new FileType("txtz", "txtz", "ZIP Compressed Text Ebook File", 0, null, new[] { "calibre-read", "calibre-write", "ebook" });
            d["txw"] = new FileType("txw", "txw", "Yamaha TX16W Audio File", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["txz"] = new FileType("txz", "txz", "XZ Compressed Tar Archive", 0, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["tz"] = new FileType("tz", "tz", "Zipped Tar Archive", 0, null, new[] { "compressed" });
            d["tzo"] = new FileType("tzo", "tzo", "tar+lzop", 0, null, new[] { "compressed" });
            d["u01"] = new FileType("u01", "u01", "Barudan Embroidery Data", 0, null, new[] { "pyembroidery-read", "pyembroidery-write", "embroidery" });
            d["u3d"] = new FileType("u3d", "u3d", "Universal3D", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "3d" });
            d["ubrl"] = new FileType("ubrl", "ubrl", "Unicode BRaiLle", 0, null, new[] { "imagemagick-write", "other" });
            d["ubrl6"] = new FileType("ubrl6", "ubrl6", "Unicode BRaiLle 6 dots", 0, null, new[] { "imagemagick-write", "other" });
            d["udf"] = new FileType("udf", "udf", "Universal Disk Format Image", 0, null, new[] { "7zip-read", "disk-image" });
            d["uefi"] = new FileType("uefi", "uefi", "Unified Extensible Firmware Interface", 0, null, new[] { "7zip-read", "disk-image" });
            d["ufo"] = new FileType("ufo", "ufo", "Unified Font Object", 0, null, new[] { "fontforge-read", "fontforge-write", "font" });
            d["ufo2"] = new FileType("ufo2", "ufo2", "Unified Font Object 2", 0, null, new[] { "fontforge-read", "fontforge-write", "font" });
            d["ufo3"] = new FileType("ufo3", "ufo3", "Unified Font Object 3", 0, null, new[] { "fontforge-read", "fontforge-write", "font" });
            d["uil"] = new FileType("uil", "uil", "X-Motif UIL Table", 0, null, new[] { "imagemagick-write", "raster-image" });
            d["usd"] = new FileType("usd", "usd", "Universal Scene Description", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "3d" });
            d["usdz"] = new FileType("usdz", "usdz", "Universal Scene Description Zipped Format", 0, null, new[] { "aspose-3d-read", "aspose-3d-write", "zip", "3d" });
            d["uyvy"] = new FileType("uyvy", "uyvy", "UYVY Video Picture Encoding", 0.0011562175433218196, null, new[] { "video" });
            d["vcf"] = new FileType("vcf", "vcf", "vCard File", 0, null, new[] { "email" });
            d["vda"] = new FileType("vda", "vda", "Targa Bitmap Image File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["vdi"] = new FileType("vdi", "vdi", "VirtualBox Disk Image", 0, null, new[] { "7zip-read", "disk-image" });
            d["vdw"] = new FileType("vdw", "vdw", "Visio Web Drawing", 0, null, new[] { "aspose-diagram-read", "vector-image" });
            d["vdx"] = new FileType("vdx", "vdx", "Visio Drawing XML File", 0, null, new[] { "aspose-diagram-read", "aspose-diagram-write", "libreoffice-draw-read", "vector-image" });
            d["vhd"] = new FileType("vhd", "vhd", "Virtual Hard Disk", 0.002312435086643639, null, new[] { "7zip-read", "disk-image" });
            d["vicar"] = new FileType("vicar", "vicar", "VICAR Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["viff"] = new FileType("viff", "viff", "Visualization Image File Format", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["vips"] = new FileType("vips", "vips", "VIPS Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["vmdk"] = new FileType("vmdk", "vmdk", "VMware Virtual Disk", 0.0003303478695205199, null, new[] { "7zip-read", "disk-image" });
            d["vms"] = new FileType("vms", "vms", "Compressed Void Mail Audio File", 0, null, new[] { "sox-read", "sox-write", "audio" });
            d["vob"] = new FileType("vob", "vob", "DVD Video Object File", 0.5080750233225596, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["vobis"] = new FileType("vobis", "vobis", "Ogg Vorbis Audio File", 0, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["voc"] = new FileType("voc", "voc", "Creative Labs Audio File", 0.007102479194691178, null, new[] { "sox-read", "sox-write", "audio" });
            d["vox"] = new FileType("vox", "vox", "Dialogic Voice Audio File", 0.005781087716609098, null, new[] { "sox-read", "sox-write", "audio" });
            d["vp3"] = new FileType("vp3", "vp3", "Husqvarna/Viking/Pfaff Embroidery Format", 0, null, new[] { "pyembroidery-read", "pyembroidery-write", "embroidery" });
            d["vqf"] = new FileType("vqf", "vqf", "TwinVQ Audio File", 0.0016517393476025994, null, new[] { "audio" });
            d["vrml"] = new FileType("vrml", "vrml", "Virtual Reality Modeling Language (VRML) File", 0, null, new[] { "aspose-3d-read", "3d" });
            d["vsd"] = new FileType("vsd", "vsd", "Visio Drawing File", 0.03286961301729173, null, new[] { "aspose-diagram-read", "inkscape-read", "libreoffice-draw-read", "vector-image" });
            d["vsdm"] = new FileType("vsdm", "vsdm", "Visio Macro-Enabled Drawing", 0, null, new[] { "aspose-diagram-read", "aspose-diagram-write", "libreoffice-draw-read", "vector-image" });
            d["vsdx"] = new FileType("vsdx", "vsdx", "Microsoft Visio File", 0, null, new[] { "aspose-diagram-read", "aspose-diagram-write", "libreoffice-draw-read", "vector-image" });
            d["vss"] = new FileType("vss", "vss", "Visio Stencil File", 0, null, new[] { "aspose-diagram-read", "vector-image" });
            d["vssm"] = new FileType("vssm", "vssm", "Visio Macro-Enabled Stencil File", 0, null, new[] { "aspose-diagram-read", "aspose-diagram-write", "vector-image" });
            d["vssx"] = new FileType("vssx", "vssx", "Visio Stencil File", 0, null, new[] { "aspose-diagram-read", "aspose-diagram-write", "vector-image" });
            d["vst"] = new FileType("vst", "vst", "Targa Bitmap Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["vstm"] = new FileType("vstm", "vstm", "Visio Macro-Enabled Drawing Template", 0, null, new[] { "aspose-diagram-read", "aspose-diagram-write", "vector-image" });
            d["vstx"] = new FileType("vstx", "vstx", "Visio Drawing Template", 0, null, new[] { "aspose-diagram-read", "aspose-diagram-write", "vector-image" });
            d["vsx"] = new FileType("vsx", "vsx", "Visio Stencil XML File", 0, null, new[] { "aspose-diagram-read", "aspose-diagram-write", "vector-image" });
            d["vta"] = new FileType("vta", "vta", "Valve\u00A0Face Flex", 0, null, new[] { "assimp-read", "3d" });
            d["vtt"] = new FileType("vtt", "vtt", "WebVTT", 0, null, new[] { "subtitles" });
            d["vtx"] = new FileType("vtx", "vtx", "Visio Template XML File", 0, null, new[] { "aspose-diagram-read", "aspose-diagram-write", "vector-image" });
            d["w64"] = new FileType("w64", "w64", "Sony Wave64 Audio File", 0.0004955218042807798, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            // The first pattern, at offset 0, is the same one the avi entry uses. The second, also
            // eight digits at offset 8, differs from avi's. That second pattern is the only place
            // where the two records' detector data differ.
            d["wav"] = new FileType("wav", "wav", "WAVE Audio File", 8.219220167605295, new()
                {
                    new("Waveform Audio File Format", new()
                    {
                        new("52494646", 0, FileTypeDetectorDefinition.PositionOrigin.BOF),
                        new("57415645", 8, FileTypeDetectorDefinition.PositionOrigin.BOF)
                    })
                }, new[] { "ffmpeg-read", "ffmpeg-write", "sox-read", "sox-write", "audio" });
            d["wb1"] = new FileType("wb1", "wb1", "Corel Quattro Pro File", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["wb2"] = new FileType("wb2", "wb2", "Corel Quattro Pro File", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["wbmp"] = new FileType("wbmp", "wbmp", "Wireless Bitmap Image", 0.0028079568909244188, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["wdb"] = new FileType("wdb", "wdb", "Microsoft Works Database", 0, null, new[] { "libreoffice-calc-read", "database" });
            d["wdp"] = new FileType("wdp", "wdp", "Windows Media Photo File", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["weba"] = new FileType("weba", "weba", "WebM Audio", 0.0449273102547907, null, new[] { "ffmpeg-read", "audio" });
            d["webm"] = new FileType("webm", "webm", "WebM Video", 2.0934144491515347, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            // webp carries "raster-image-multi-frame" as well as "raster-image". These are
            // separate exact keys in Tags, so a caller asking for the multi-frame set gets webp
            // but not, for example, png.
            d["webp"] = new FileType("webp", "webp", "WebP Image", 5.67438535475397, null, new[] { "aspose-imaging-read", "ffmpeg-write", "imagemagick-read", "imagemagick-write", "photopea-write", "raster-image-multi-frame", "uniconvertor-read", "raster-image" });
            d["website"] = new FileType("website", "website", "Internet Explorer Pinned Site Shortcut", 0, null, new[] { "developer" });
            d["wim"] = new FileType("wim", "wim", "Windows Imaging Format Archive", 0.012553219041779756, null, new[] { "7zip-read", "7zip-write", "disk-image" });
            d["wk1"] = new FileType("wk1", "wk1", "Lotus Worksheet", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["wk3"] = new FileType("wk3", "wk3", "Lotus 3 Worksheet", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["wk4"] = new FileType("wk4", "wk4", "Lotus 4 Worksheet", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["wks"] = new FileType("wks", "wks", "Lotus 1-2-3 Spreadsheet", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["wma"] = new FileType("wma", "wma", "Windows Media Audio File", 1.0820544466144628, null, new[] { "ffmpeg-read", "ffmpeg-write", "audio" });
            d["wmf"] = new FileType("wmf", "wmf", "Windows Metafile", 0.0647481824260219, null, new[] { "aspose-cad-write", "aspose-imaging-read", "aspose-imaging-write", "aspose-page-eps-write", "aspose-slides-images-write", "imagemagick-read", "inkscape-read", "inkscape-write", "msoffice-write-doc-images", "uniconvertor-read", "vector-image" });
            d["wmv"] = new FileType("wmv", "wmv", "Windows Media Video", 1.432223188306214, null, new[] { "ffmpeg-read", "ffmpeg-write", "msoffice-write-ppt", "video" });
            d["wmz"] = new FileType("wmz", "wmz", "Compressed Windows Media Player Skin", 0.005120391977568059, null, new[] { "aspose-imaging-read", "aspose-imaging-write", "other" });
            d["wn"] = new FileType("wn", "wn", "WriteNow Document", 0, null, new[] { "libreoffice-writer-read", "document" });
            d["woff"] = new FileType("woff", "woff", "Web Open Font Format File", 0.24346637983662317, null, new[] { "aspose-font-write", "fontforge-read", "fontforge-write", "font" });
            d["woff2"] = new FileType("woff2", "woff2", "Web Open Font Format 2.0 File", 0, null, new[] { "aspose-font-write", "fontforge-read", "fontforge-write", "font" });
            d["wpd"] = new FileType("wpd", "wpd", "WordPerfect Document", 30.240869845582193, null, new[] { "libreoffice-writer-read", "document" });
            d["wpg"] = new FileType("wpg", "wpg", "Word Perfect Graphics", 0.36734683090681813, null, new[] { "imagemagick-read", "inkscape-read", "libreoffice-draw-read", "raster-image" });
            d["wps"] = new FileType("wps", "wps", "Works Word Processor Document", 0.11529140646266144, null, new[] { "aspose-words-read", "libreoffice-calc-read", "libreoffice-writer-read", "libreoffice-writer-write", "document" });
            d["wpt"] = new FileType("wpt", "wpt", "Word 97\u20132003 Template", 0, null, new[] { "libreoffice-writer-read", "libreoffice-writer-write", "document" });
            d["wq1"] = new FileType("wq1", "wq1", "Quattro Pro for DOS Spreadsheet File", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["wq2"] = new FileType("wq2", "wq2", "Quattro Pro for DOS Spreadsheet File", 0, null, new[] { "libreoffice-calc-read", "spreadsheet" });
            d["wri"] = new FileType("wri", "wri", "Microsoft Write", 0, null, new[] { "libreoffice-writer-read", "document" });
            d["wrl"] = new FileType("wrl", "wrl", "Virtual Reality Modeling Language (VRML) File", 0, null, new[] { "aspose-3d-read", "3d" });
            d["wtv"] = new FileType("wtv", "wtv", "Windows Recorded TV Show File", 0.008093522803252737, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["wv"] = new FileType("wv", "wv", "WavPack Audio File", 0.017343263149827294, null, new[] { "audio" });
            d["wve"] = new FileType("wve", "wve", "Psion 8-bit A-law", 1.0019450882557368, null, new[] { "sox-read", "sox-write", "audio" });
            // A one-letter key like "a" above. The display name embeds a typographic apostrophe
            // written directly, so the source must be saved in an encoding that keeps that
            // character for the string to compile unchanged.
            d["x"] = new FileType("x", "x", "DirectX’s X file", 0, null, new[] { "aspose-3d-read", "assimp-read", "assimp-write", "3d" });
            d["x3d"] = new FileType("x3d", "x3d", "X3D", 0, null, new[] { "assimp-read", "assimp-write", "3d" });
            d["x3db"] = new FileType("x3db", "x3db", "X3D\u00A0Binary\u00A0Format\u00A0File", 0, null, new[] { "assimp-read", "3d" });
            d["x3f"] = new FileType("x3f", "x3f", "SIGMA X3F Camera RAW File", 0, null, new[] { "imagemagick-read", "camera" });
            d["xa"] = new FileType("xa", "xa", "Maxis XA files", 0.0014865654128423395, null, new[] { "sox-read", "sox-write", "audio" });
            d["xaml"] = new FileType("xaml", "xaml", "Extensible Application Markup Language Format", 0, null, new[] { "aspose-diagram-write", "aspose-tasks-write", "aspose-words-write", "inkscape-read", "inkscape-write", "developer" });
            d["xar"] = new FileType("xar", "xar", "Xara Xtreme Drawing", 0, null, new[] { "uniconvertor-read", "vector-image" });
            d["xbm"] = new FileType("xbm", "xbm", "X11 Bitmap Graphic", 0.002312435086643639, null, new[] { "imagemagick-read", "imagemagick-write", "uniconvertor-read", "raster-image" });
            d["xc"] = new FileType("xc", "xc", "X Server Constant Screen Image Bitmap", 0, null, new[] { "raster-image" });
            d["xcf"] = new FileType("xcf", "xcf", "GIMP Image", 0.170294326737828, null, new[] { "imagemagick-read", "uniconvertor-read", "raster-image" });
            d["xd"] = new FileType("xd", "xd", "Adobe User Interface Design File", 0, null, new[] { "photopea-read", "ux" });
            d["xer"] = new FileType("xer", "xer", "Primavera P6 Project Planning File", 0, null, new[] { "aspose-tasks-write", "project" });
            d["xgl"] = new FileType("xgl", "xgl", "XGL 3D CAD\u00A0Model", 0, null, new[] { "assimp-read", "3d" });
            d["xhtml"] = new FileType("xhtml", "xhtml", "Extensible Hypertext Markup Language File", 0, null, new[] { "libreoffice-calc-read", "libreoffice-calc-write", "libreoffice-writer-read", "libreoffice-writer-write", "developer" });
            d["xl"] = new FileType("xl", "xl", "Excel Spreadsheet", 0, null, new[] { "msoffice-read-xls", "spreadsheet" });
            d["xla"] = new FileType("xla", "xla", "Excel Add-In File", 0, null, new[] { "spreadsheet" });
            d["xlam"] = new FileType("xlam", "xlam", "Excel Open XML Macro-Enabled Add-In", 0, null, new[] { "aspose-cells-write", "spreadsheet" });
            d["xlc"] = new FileType("xlc", "xlc", "Microsoft Excel Chart", 0, null, new[] { "libreoffice-calc-read", "libreoffice-calc-write", "spreadsheet" });
            d["xlk"] = new FileType("xlk", "xlk", "Microsoft Excel Backup File", 0, null, new[] { "libreoffice-calc-read", "libreoffice-calc-write", "spreadsheet" });
            d["xlm"] = new FileType("xlm", "xlm", "Microsoft Excel Macro", 0, null, new[] { "libreoffice-calc-read", "libreoffice-calc-write", "spreadsheet" });
            d["xls"] = new FileType("xls", "xls", "Excel Spreadsheet", 1.8352475891212483, null, new[] { "7zip-read", "aspose-cells-read", "aspose-cells-write", "aspose-pdf-write", "aspose-tasks-write", "libreoffice-calc-read", "libreoffice-calc-write", "msoffice-read-xls", "msoffice-write-xls", "spreadsheet" });
            d["xlsb"] = new FileType("xlsb", "xlsb", "Excel Binary Spreadsheet", 0, null, new[] { "aspose-cells-read", "aspose-cells-write", "libreoffice-calc-read", "msoffice-read-xls", "spreadsheet" });
            d["xlsm"] = new FileType("xlsm", "xlsm", "Excel Open XML Macro-Enabled Spreadsheet", 0.03386065662585329, null, new[] { "aspose-cells-read", "aspose-cells-write", "aspose-pdf-write", "libreoffice-calc-read", "libreoffice-calc-write", "msoffice-read-xls", "spreadsheet" });
            // xlsx, xls and xlsm carry overlapping but different tag arrays of eleven, ten and
            // seven strings. Only xlsx also has the "zip" tag, so Tags.Value["zip"] contains xlsx
            // and neither of the other two.
            d["xlsx"] = new FileType("xlsx", "xlsx", "Excel Open XML Spreadsheet", 1.2710134279802001, null, new[] { "7zip-read", "aspose-cells-read", "aspose-cells-write", "aspose-pdf-write", "aspose-tasks-write", "libreoffice-calc-read", "libreoffice-calc-write", "msoffice-read-xls", "msoffice-write-xls", "zip", "spreadsheet" });
            d["xlt"] = new FileType("xlt", "xlt", "Excel Template", 0, null, new[] { "aspose-cells-read", "aspose-cells-write", "libreoffice-calc-read", "libreoffice-calc-write", "msoffice-read-xls", "spreadsheet" });
            d["xltm"] = new FileType("xltm", "xltm", "Excel Open XML Macro-Enabled Spreadsheet", 0, null, new[] { "aspose-cells-read", "aspose-cells-write", "libreoffice-calc-read", "libreoffice-calc-write", "msoffice-read-xls", "spreadsheet" });
            d["xltx"] = new FileType("xltx", "xltx", "Excel Open XML Spreadsheet Template", 0, null, new[] { "aspose-cells-read", "aspose-cells-write", "libreoffice-calc-read", "libreoffice-calc-write", "msoffice-read-xls", "spreadsheet" });
            d["xlw"] = new FileType("xlw", "xlw", "Excel Workspace File", 0, null, new[] { "libreoffice-calc-read", "libreoffice-calc-write", "spreadsheet" });
            // The xml record ends in "developer" and carries read and write tags for several
            // tools. Like every record here, it is reachable only through its own exact key.
            d["xml"] = new FileType("xml", "xml", "XML File", 1.0080565238418664, null, new[] { "aspose-pdf-read", "aspose-pdf-write", "libreoffice-calc-read", "libreoffice-calc-write", "libreoffice-impress-write", "libreoffice-writer-write", "developer" });
            d["xpi"] = new FileType("xpi", "xpi", "Efficient XML Interchange Data", 0, null, new[] { "7zip-read", "7zip-write", "zip", "data" });
            d["xpm"] = new FileType("xpm", "xpm", "X11 Pixmap Graphic", 0.008589044607533517, null, new[] { "imagemagick-read", "imagemagick-write", "uniconvertor-read", "raster-image" });
            d["xps"] = new FileType("xps", "xps", "XML Paper Specification File", 5.295971870218215, null, new[] { "aspose-cells-write", "aspose-diagram-write", "aspose-page-read", "aspose-page-xps-write", "aspose-pdf-read", "aspose-pdf-write", "aspose-slides-write", "aspose-svg-write", "aspose-tasks-write", "aspose-words-write", "imagemagick-read", "msoffice-write-doc", "msoffice-write-ppt", "zip", "document" });
            d["xsd"] = new FileType("xsd", "xsd", "XML Schema Definition", 0, null, new[] { "developer" });
            d["xsl"] = new FileType("xsl", "xsl", "XML Style Sheet", 0, null, new[] { "developer" });
            d["xslt"] = new FileType("xslt", "xslt", "XSL Transformation File", 0, null, new[] { "developer" });
            d["xv"] = new FileType("xv", "xv", "Khoros Visualization Image", 0, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["xvid"] = new FileType("xvid", "xvid", "Xvid-Encoded Video", 0.048891484689036944, null, new[] { "ffmpeg-read", "ffmpeg-write", "video" });
            d["xwd"] = new FileType("xwd", "xwd", "X Windows Dump Image", 0.0018169132823628595, null, new[] { "imagemagick-read", "imagemagick-write", "raster-image" });
            d["xxx"] = new FileType("xxx", "xxx", "Compucon Singer Embroidery File", 0, null, new[] { "pyembroidery-read", "pyembroidery-write", "embroidery" });
            d["xz"] = new FileType("xz", "xz", "XZ Compressed Archive", 0.0003303478695205199, null, new[] { "7zip-read", "7zip-write", "compressed" });
            d["yaml"] = new FileType("yaml", "yaml", "YAML Document", 0, null, new[] { "developer" });
            d["yml"] = new FileType("yml", "yml", "YAML Document", 0, null, new[] { "developer" });
            d["yuv"] = new FileType("yuv", "yuv", "YUV Video", 0.05434222453612552, null, new[] { "imagemagick-read", "imagemagick-write", "video" });
            d["yz1"] = new FileType("yz1", "yz1", "Yamazaki ZIPPER File", 0, null, new[] { "compressed" });
            d["z"] = new FileType("z", "z", "Unix Compressed File", 0, null, new[] { "7zip-read", "compressed" });
            d["zabw"] = new FileType("zabw", "zabw", "Compressed AbiWord Document File", 0, null, new[] { "libreoffice-writer-read", "document" });
            d["zgl"] = new FileType("zgl", "zgl", "Compressed\u00A0XGL 3D CAD\u00A0Model", 0, null, new[] { "assimp-read", "3d" });
            // zip combines archive read and write tags, "compressed-password", "zip" and
            // "compressed". Its Id therefore appears in both Tags.Value["zip"] and
            // Tags.Value["compressed"], which are unrelated sets to GroupBy.
            d["zip"] = new FileType("zip", "zip", "Zipped File", 1.0417520065329595, null, new[] { "7zip-read", "7zip-write", "aspose-zip-read", "compressed-password", "libreoffice-writer-read", "zip", "compressed" });
            d["zipx"] = new FileType("zipx", "zipx", "Extended Zip Archive", 0, null, new[] { "7zip-read", "7zip-write", "zip", "compressed" });
            d["zmf"] = new FileType("zmf", "zmf", "Zoner Callisto/Draw", 0, null, new[] { "libreoffice-draw-read", "vector-image" });
            // The last entry in the table, carrying only the category tag. After this line the
            // dictionary is complete, and nothing in this class adds to it later.
            d["zst"] = new FileType("zst", "zst", "Zstandard", 0, null, new[] { "compressed" });

            // This instance becomes the value that every List.Value read returns. The entries are
            // written in key order, but Dictionary enumeration order is not guaranteed, so code
            // reading List.Value.Values should not rely on sorted order.
            return d;
        });

        /// <summary>
        /// Built on first read of Tags.Value. The factory itself reads List.Value, so this can be
        /// what triggers construction of the main table. The result is a snapshot: records added to
        /// or replaced in List's dictionary afterwards are not reflected, and nothing here rebuilds
        /// it.
        /// </summary>
        public static Lazy<Dictionary<string, HashSet<string>>> Tags = new Lazy<Dictionary<string, HashSet<string>>>(() =>
        {
            // Where drops records whose Tags is null, so they join no set. SelectMany emits one
            // (Id, tag) pair per tag, GroupBy gathers pairs by exact tag string, and ToDictionary
            // makes one key per distinct tag, which cannot collide because GroupBy yields each tag
            // once. A tag repeated in one array gives two pairs but one set member. The sets hold
            // FileType.Id values, which Get resolves only when they equal the dictionary keys.
            // Reading a missing tag through the indexer throws KeyNotFoundException.
            return List.Value.Values
                .Where((e) => e.Tags != null)
                .SelectMany(fileType => fileType.Tags, (fileType, tag) => new { fileType.Id, tag })
                .GroupBy((e) => e.tag)
                .ToDictionary(e => e.Key, e => new HashSet<string>(e.Select(f => f.Id).ToArray()));
        });
    }
}
