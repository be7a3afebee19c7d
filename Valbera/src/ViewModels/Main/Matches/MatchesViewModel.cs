/*
 * Routable view model for a matches screen that hands its work to a MatchesController built with
 * itself, the file type ids and a string callback. InitAsync passes the category on to the
 * controller, and the class exposes commands, categories and a selected index for binding.
 */
namespace Valbera.ViewModels.Main.Matches
{
    using Main.Loading;
    using Theme.ReactiveUi.Routing;

    public partial class MatchesViewModel : ViewModelBase, IRoutingViewModel
    {
        private readonly MatchesController _controller;

        /// <summary>
        /// Fixed segment that names this view model in routing.
        /// </summary>
        public string UrlPathSegment { get; } = "MatchesViewModel";

        public MatchesViewModel(IRoutingScreen hostScreen, string[] fileTypeIds, Action<string> callback)
        {
            HostScreen = hostScreen;
            _controller = new MatchesController(this, fileTypeIds, callback);
            _controller.CreateCommands();

            this.WhenActivated(
                disposable =>
                {
                });
        }

        /// <summary>
        /// Returns the controller's task without awaiting it, so any failure reaches whoever awaits
        /// this call.
        /// </summary>
        public Task InitAsync(string? category)
        {
            return _controller.InitAsync(category);
        }

        public ReactiveCommand<Unit, Unit> BackCommand { get; set; }
        public ReactiveCommand<Unit, Unit> SuggestMissingSkillCommand { get; set; }
        public ReactiveCommand<Unit, Unit> GenerateSkillUsingAiCommand { get; set; }
        public ReactiveCommand<string, Unit> SelectSkillCommand { get; set; }

        [Reactive] public partial int SelectedSkillCategoryIndex { get; set; }

        public List<CategoryViewModel>? Categories { get; set; }

        public IRoutingScreen HostScreen { get; }
    }
}
