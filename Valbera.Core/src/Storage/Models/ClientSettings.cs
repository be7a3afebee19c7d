using System;

using Valbera.License.Client;

using LiteDB;

namespace Valbera.Core.Storage.Models
{
    /// <summary>
    /// Settings document persisted with LiteDB; every property round-trips between runs, so
    /// renaming one drops the stored value on the next load.
    /// </summary>
    public class ClientSettings
    {
        /// <summary>
        /// Null until LiteDB inserts the document and assigns an ObjectId; a null Id means this
        /// instance has not been saved yet.
        /// </summary>
        public ObjectId? Id { get; set; }
        /// <summary>
        /// Has the client already used the system for fetched the interests?
        /// </summary>
        public bool HasFetchedInterests { get; set; }
        public bool IsNeedToInstallNewVersion { get; set; }
        /// <summary>
        /// Has the client user already consented for sending image and text samples to the cloud
        /// </summary>
        public bool HasConsentedForCloudSkills { get; set; }
        /// <summary>
        /// Location where latest embroidery file was opened from
        /// </summary>
        public string? LastDirectory { get; set; }
        /// <summary>
        /// Last software version
        /// </summary>
        public string? LastVersion { get; set; }
        /// <summary>
        /// When user checked for new version last time
        /// </summary>
        public DateTime? LastUpdated { get; set; }
        /// <summary>
        /// When the application is going to exit, should it show the message asking
        /// for user feedback?
        /// </summary>
        public bool ShowExitFeedbackMessage { get; set; }
        /// <summary>
        /// Has the exit pitch dialog already been shown?
        /// </summary>
        public bool HasShownExitPitch { get; set; }
        /// <summary>
        /// Has the "self-rescue" exit dialog been shown and dismissed?
        /// Only shows once per install.
        /// </summary>
        public bool HasShownExitRescue { get; set; }
        /// <summary>
        /// Defaults to true, so settings created without a stored value update automatically.
        /// </summary>
        public bool ForceAutoUpdate { get; set; } = true;
        /// <summary>
        /// Path to the "latest.xml" on the web server
        /// </summary>
        public string PathLatestXmlOnServer { get; set; } = "latest-production.xml";
        /// <summary>
        /// Net rectangle of the main window (non-maximized)
        /// </summary>
        public int? MainWindowLeft { get; set; }
        /// <summary>
        /// Top, width and height form one rectangle with MainWindowLeft; any of them may be null
        /// when no position has been saved yet.
        /// </summary>
        public int? MainWindowTop { get; set; }
        public int? MainWindowWidth { get; set; }
        public int? MainWindowHeight { get; set; }
        public string? FingerPrint { get; set; }
        /// <summary>
        /// Not nullable, so a fresh settings document starts counting from 0.
        /// </summary>
        public int RunCount { get; set; }
        public DateTime? FirstSuccessAt { get; set; }
        public string? ViewerBackground { get; set; }
        public string? ViewerEmbroideryBackground { get; set; }
        public string? ViewerEmbroideryView { get; set; }
        public string? ViewerFontBackground { get; set; }
        public string? ViewerFontView { get; set; }
        public string? ViewerColorBackground { get; set; }
        public string? ViewerLutView { get; set; }
        public string? ViewerIccView { get; set; }
        /// <summary>
        /// Not nullable in its declaration, yet no initial value is assigned here, so it stays null
        /// until it is set or loaded.
        /// </summary>
        public Activation Activation { get; set; }

        public string? AgentBannersShown { get; set; }
        public string? AgentsIntegrated { get; set; }
        public bool CliLinkOffered { get; set; }
    }
}
