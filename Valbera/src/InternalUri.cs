using System;
using System.Globalization;
using System.Web;

namespace Valbera
{
    /// <summary>
    /// A link the program acts on itself: http(s) opens the browser, the other schemes are named
    /// after <see cref="InternalUriScheme"/> (command://, purchase://, rating://, update://,
    /// register://, registeremail://, agents://). A scheme this version does not know is an
    /// <see cref="UnknownUri"/>.
    /// </summary>
    public abstract class InternalUri
    {
        protected InternalUri(InternalUriScheme scheme, String absoluteUri)
        {
            this.Scheme = scheme;
            this.AbsoluteUri = absoluteUri;
        }

        public InternalUriScheme Scheme { get; }

        public String AbsoluteUri { get; }

        public static InternalUri Parse(String uri)
        {
            ArgumentNullException.ThrowIfNull(uri);
            var separator = uri.IndexOf("://", StringComparison.Ordinal);
            var scheme = separator < 0 ? "" : uri.Substring(0, separator).ToLowerInvariant();
            var rest = separator < 0 ? uri : uri.Substring(separator + 3);
            return scheme switch
            {
                "http" or "https" => new HttpUri(uri),
                "command" => CommandUri.From(uri, rest),
                "purchase" => new PurchaseUri(uri, rest.Trim('/')),
                "rating" => new RatingUri(uri, Int32.Parse(rest.Trim('/'), CultureInfo.InvariantCulture)),
                "update" => new UpdateUri(uri),
                "register" => new RegisterUri(uri),
                "registeremail" => new RegisterEmailUri(uri),
                "agents" => AgentsUri.From(uri),
                _ => new UnknownUri(uri)
            };
        }
    }

    /// <summary>
    /// command://command[/subcommand][?skill=id] — opens the recipe editor on a command.
    /// </summary>
    public class CommandUri : InternalUri
    {
        public CommandUri(String absoluteUri, String command, String subcommand, String skillId)
            : base(InternalUriScheme.Command, absoluteUri)
        {
            this.Command = command;
            this.Subcommand = subcommand;
            this.SkillId = skillId;
        }

        public String Command { get; }

        public String Subcommand { get; }

        public String SkillId { get; }

        internal static CommandUri From(String uri, String rest)
        {
            var query = rest.IndexOf('?');
            var path = (query < 0 ? rest : rest.Substring(0, query)).Trim('/');
            var skillId = query < 0 ? null : HttpUtility.ParseQueryString(rest.Substring(query + 1))["skill"];
            var slash = path.IndexOf('/');
            var command = Uri.UnescapeDataString(slash < 0 ? path : path.Substring(0, slash));
            var subcommand = slash < 0 ? null : Uri.UnescapeDataString(path.Substring(slash + 1));
            return new CommandUri(uri, command, subcommand, String.IsNullOrWhiteSpace(skillId) ? null : skillId);
        }
    }

    /// <summary>
    /// purchase://productKey — buys the product of that key.
    /// </summary>
    public class PurchaseUri : InternalUri
    {
        public PurchaseUri(String absoluteUri, String productKey)
            : base(InternalUriScheme.Purchase, absoluteUri)
        {
            this.ProductKey = productKey;
        }

        public String ProductKey { get; }
    }

    /// <summary>
    /// rating://n — the user's rating (1 to 5) of the last session.
    /// </summary>
    public class RatingUri : InternalUri
    {
        public RatingUri(String absoluteUri, Int32 rating)
            : base(InternalUriScheme.Rating, absoluteUri)
        {
            this.Rating = rating;
        }

        public Int32 Rating { get; }
    }
}
