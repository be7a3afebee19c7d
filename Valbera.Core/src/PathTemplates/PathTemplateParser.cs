/*
 * Turns a template string into a fragment tree in three passes. First, legacy brace placeholders
 * are rewritten as elements. Next, leaf tags written without a closing slash are made self-closing
 * and the whole text is wrapped in a Concat root. Finally, the resulting XML is built recursively
 * into fragments from the Fragments table. Validate reports whether that whole pipeline succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Valbera.Core.PathTemplates.Fragments;
using Valbera.Core.PathTemplates.Methods;
using Valbera.Core.PathTemplates.Tags;
using Valbera.Core.Plugins;
using Valbera.Integration.Plugins.Dependencies;
using Valbera.Integration.Utils;
using CaseMethod = Valbera.Core.PathTemplates.Fragments.CaseMethod;
using FilenameTag = Valbera.Core.PathTemplates.Fragments.FilenameTag;

namespace Valbera.Core.PathTemplates
{
    public class PathTemplateParser
    {
        /// <summary>
        /// One table entry: the lowercase element name, a factory that takes the lowercased
        /// attributes and the built children, and whether the element is a leaf tag that
        /// MakeValidXml should self-close.
        /// </summary>
        internal class FragmentConfig
        {
            public string Name { get; set; }

            public Func<Dictionary<string, string>, AbstractFragment[], AbstractFragment> Build { get; set; }

            public bool IsTag { get; set; }

            public FragmentConfig(string name, Func<Dictionary<string, string>, AbstractFragment[], AbstractFragment> build, bool isTag)
            {
                Name = name;
                Build = build;
                IsTag = isTag;
            }
        }

        /// <summary>
        /// Keys are matched against lowercased element names. "slide" builds the same PageTag as
        /// "page", and the tag factories ignore their children. "literal" is handled in Build
        /// rather than here.
        /// </summary>
        private static readonly Lazy<Dictionary<string, FragmentConfig>> Fragments = new Lazy<Dictionary<string, FragmentConfig>>(() => new Dictionary<string, FragmentConfig>()
        {
            ["concat"] = new FragmentConfig("concat", (args, children) => new ConcatMethod(args, children), false),
            ["case"] = new FragmentConfig("case", (args, children) => new CaseMethod(args, children), false),
            ["trim"] = new FragmentConfig("trim", (args, children) => new TrimMethod(args, children), false),
            ["substring"] = new FragmentConfig("substring", (args, children) => new SubstringMethod(args, children), false),
            ["replace"] = new FragmentConfig("replace", (args, children) => new ReplaceMethod(args, children), false),
            
            ["filename"] = new FragmentConfig("filename", (args, children) => new FilenameTag(args), true),
            ["extension"] = new FragmentConfig("extension", (args, children) => new ExtensionTag(args), true),
            ["inputextension"] = new FragmentConfig("inputextension", (args, children) => new InputExtensionTag(args), true),
            ["guid"] = new FragmentConfig("guid", (args, children) => new GuidTag(args), true),
            ["image"] = new FragmentConfig("image", (args, children) => new ImageTag(args), true),
            ["order"] = new FragmentConfig("order", (args, children) => new OrderTag(args), true),
            ["archivepath"] = new FragmentConfig("archivepath", (args, children) => new ArchivePathTag(args), true),
            ["page"] = new FragmentConfig("page", (args, children) => new PageTag(args), true),
            ["slide"] = new FragmentConfig("slide", (args, children) => new PageTag(args), true),
            ["md5"] = new FragmentConfig("md5", (args, children) => new Md5Tag(args), true),
            ["mp3"] = new FragmentConfig("mp3", (args, children) => new Mp3Tag(args), true),
            ["file"] = new FragmentConfig("file", (args, children) => new FileTag(args), true),
            ["tag"] = new FragmentConfig("tag", (args, children) => new TagTag(args), true),
            ["title"] = new FragmentConfig("title", (args, children) => new TitleTag(args), true),
        });
        
        /// <summary>
        /// Any exception from parsing yields false, including ill-formed XML or a stray '&gt;'.
        /// </summary>
        public bool Validate(string template)
        {
            try
            {
                Parse(template);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        
        public PathTemplate Parse(string template)
        {
            // Order matters: legacy placeholders must become elements before MakeValidXml runs, so
            // that they are self-closed too.
            template = ConvertOldFileNameTemplates(template);
            template = MakeValidXml(template);

            var doc = XElement.Parse(template);
            
            // The stored string is the rewritten XML, not the caller's input.
            return new PathTemplate(Build(doc), template);
        }

        private string ConvertOldFileNameTemplates(string template)
        {
            if (template is null)
            {
                return null;
            }
            
            template = template.Replace("{Filename}", "<Filename>");
            template = template.Replace("{Order}", "<Order>");
            template = template.Replace("{Page}", "<Page>");
            template = template.Replace("{Slide}", "<Slide>");
            template = template.Replace("{Guid}", "<Guid>");
            template = template.Replace("{Extension}", "<Extension>");
            template = template.Replace("{Path}", "<ArchivePath>");
            template = template.Replace("<Path>", "<ArchivePath>");
            
            return template;
        }
        
        private AbstractFragment Build(XElement xElement)
        {
            var name = xElement.Name.ToString().ToLower();
            
            string type = null;
            // Names are case-insensitive: "<File.Created>" becomes name "file" with type
            // "created", and the type is passed to the fragment as its "type" attribute.
            var dotIndex = name.IndexOf('.');
                
            if (dotIndex != -1)
            {
                type = name.Substring(dotIndex + 1).ToLower();
                name = name.Substring(0, dotIndex);
            }
            
            
            var fragments = Fragments.Value;
            
            // An unknown element renders as nothing rather than failing the parse.
            if (!fragments.ContainsKey(name) && name != "literal")
            {
                return new LiteralTag("");
            }

            // Keys are lowercased, so fragments must ask for attributes by lowercase id.
            var args = xElement.Attributes().ToDictionary(e => e.Name.ToString().ToLower(), e => e.Value);
            
            // A dotted suffix overwrites any explicit "type" attribute.
            if (!string.IsNullOrEmpty(type))
            {
                args["type"] = type;
            }
            
            if (name == "literal")
            {
                // Literal content is taken as plain text, including the text of any nested
                // elements.
                return new LiteralTag(xElement.Value);
            }
            
            // Text nodes become literals and elements are built recursively. Comments and other
            // node kinds are dropped.
            var children = xElement.Nodes().Where(e => e is XText || e is XElement).Select(e => e is XText t ? new LiteralTag(t.Value) : Build(e as XElement)).ToArray();

            // Every fragment except concat receives at most one child. For example,
            // "<Trim>a<Filename/>b</Trim>" gets a single ConcatMethod holding three children.
            if (name != "concat")
            {
                if (children.Length > 1)
                {
                    children = new AbstractFragment[] {new ConcatMethod(null, children)};
                }
            }

            return fragments[name].Build(args, children);
        }

        private string MakeValidXml(string input)
        {
            // Only leaf tag names are collected; method elements keep their explicit closing tags.
            var tags = Fragments.Value.Values.Where(e => e.IsTag).Select(e => e.Name).ToArray();

            var length = input.Length;
            var isTag = false;
            var tagStart = -1;

            for (var i = 0; i < length; i++)
            {
                if (input[i] == '<')
                {
                    tagStart = i + 1;
                    isTag = true;
                }

                if (input[i] == '>')
                {
                    // A '>' with no open '<' before it is rejected.
                    if (i == 0 || !isTag)
                    {
                        throw new ArgumentException();
                    }

                    isTag = false;

                    // The tag is already self-closing, as in "<Guid/>".
                    if (input[i - 1] == '/')
                    {
                        continue;
                    }
                    
                    // True when the text just after '<' starts with no leaf tag name, compared
                    // case-insensitively. Closing tags start with '/' and never match.
                    // "<File.Created>" matches "file", so dotted forms are self-closed as well.
                    var allTagsEnd = tags.Where(tag => tag.Length + tagStart <= length).All(tag => input.IndexOf(tag, tagStart, tag.Length, StringComparison.InvariantCultureIgnoreCase) != tagStart);

                    if (!allTagsEnd)
                    {
                        // After '/' is inserted before '>', the index and length advance so the
                        // loop resumes past the same '>'. For example, "<Filename>.<Extension>"
                        // becomes "<Filename/>.<Extension/>".
                        input = input.Insert(i, "/");
                        i++;
                        length++;
                    }
                }
            }
            
            // Wrapping gives the XML a single root, so text mixed with several elements still
            // parses, and Build sees a concat at the top.
            input = "<Concat>" + input + "</Concat>";

            return input;
        }
    }
}
