using System;

namespace Valbera
{
    #region class HttpUri
    public class HttpUri : InternalUri
    {
        public HttpUri(String absoluteUri)
            : base(InternalUriScheme.Http, absoluteUri)
        {
        }
    }
    #endregion

    #region  class UpdateUri
    public class UpdateUri : InternalUri
    {
        public UpdateUri(String absoluteUri)
            : base(InternalUriScheme.Update, absoluteUri)
        {
        }
    }
    #endregion

    #region class RegisterUri
    public class RegisterUri : InternalUri
    {
        public RegisterUri(String absoluteUri)
            : base(InternalUriScheme.Register, absoluteUri)
        {
        }
    }

    public class RegisterEmailUri : InternalUri
    {
        public RegisterEmailUri(String absoluteUri)
            : base(InternalUriScheme.RegisterEmail, absoluteUri)
        {
        }
    }
    #endregion

    #region class AgentsUri
    /// <summary>
    /// agents:// — the machine-agent page.
    ///     agents://overview, agents://?agent=1
    ///     agents://install?agent=1
    ///     agents://selfupdate
    /// The path is the action (lower-cased; "install" when empty), the optional "agent" query
    /// value names the agent (trimmed and lower-cased; null when blank).
    /// </summary>
    public class AgentsUri : InternalUri
    {
        public AgentsUri(String absoluteUri, String action, String agent)
            : base(InternalUriScheme.Agents, absoluteUri)
        {
            this.Action = action;
            this.Agent = agent;
        }

        public String Action { get; set; }

        public String Agent { get; set; }

        public static AgentsUri From(String uri)
        {
            // Strips the scheme by length, then splits at the first '?' into path and query; with
            // no '?', the whole remainder is the path.
            String raw = uri.Substring("agents://".Length);
            int queryIndex = raw.IndexOf('?');
            String path = queryIndex < 0 ? raw : raw.Substring(0, queryIndex);
            // Trim removes leading and trailing slashes only, so "Install/" becomes "Install"
            // while "a/b" keeps its inner slash.
            String action = path.Trim('/');
            String agent = null;
            if (queryIndex >= 0)
            {
                // ParseQueryString decodes the query; a missing, empty or whitespace agent value
                // ends up null.
                agent = System.Web.HttpUtility.ParseQueryString(raw.Substring(queryIndex + 1))["agent"];
                if (String.IsNullOrWhiteSpace(agent)) agent = null;
            }
            return new AgentsUri(uri, String.IsNullOrEmpty(action) ? "install" : action.ToLowerInvariant(), agent == null ? null : agent.Trim().ToLowerInvariant());
        }
    }
    #endregion

    #region class UnknownUri
    public class UnknownUri : InternalUri
    {
        public UnknownUri(String absoluteUri)
            : base(InternalUriScheme.Unknown, absoluteUri)
        {
        }
    }
    #endregion
}
