/*
 * Holds the text for the flight summary screen. When a SummaryWindowText event delivers a PIREP,
 * it renders an embedded Scriban template with the PIREP and the Formatter helpers and exposes the
 * result through PirepSummary. It also updates the action button caption from ChangeActionButton
 * events, copies non-blank notes onto the app state's current PIREP, and blanks the summary on
 * ResetAndClearFlight.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using Acars.Events;
using Acars.Models;
using Acars.Rules;
using Acars.Views.ViewModels.Scriban;
using NLog;
using Scriban;
using Scriban.Parsing;
using Scriban.Runtime;
using Prism.Events;

namespace Acars.Views.ViewModels
{
    public class SummaryViewModel : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IEventAggregator _events;
        private readonly AppStateManager _appStateManager;

        /// <summary>
        /// Placeholder shown until a summary is rendered. After a reset the text becomes empty
        /// rather than returning to this message.
        /// </summary>
        private string _pirepSummary = "The summary will be available at the end of the flight";

        public string PirepSummary { get => _pirepSummary; set => SetProperty(ref _pirepSummary, value); }

        private string _actionButtonText = "Start Flight";
        public string ActionButtonText
        {
            get => _actionButtonText;
            set
            {
                SetProperty(ref _actionButtonText, value);
            }
        }

        private string pirepNotes;

        public string PirepNotes
        {
            get => pirepNotes;
            set
            {
                SetProperty(ref pirepNotes, value);

                // Blank notes are kept in this property but never copied, so clearing the box
                // leaves the previous notes on the PIREP.
                if (string.IsNullOrEmpty(value) || string.IsNullOrWhiteSpace(value)) return;
                // Copies only when both the app state and its current PIREP are non-null.
                if (_appStateManager is { Pirep: { } })
                {
                    _appStateManager.Pirep.Notes = value;
                }
            }
        }

        public SummaryViewModel(IEventAggregator events, AppStateManager appStateManager)
        {
            _events = events;
            _appStateManager = appStateManager;
            RegisterListeners();
            DefaultPirepSummary();
        }

        private void RegisterListeners()
        {
            // Subscribed with Prism's default thread option, so rendering runs on whichever thread
            // publishes the event.
            _events.GetEvent<SummaryWindowText>().Subscribe(FlightComplete);
            _events.GetEvent<ResetAndClearFlight>().Subscribe(ResetAndClearFlight);
            _events.GetEvent<ChangeActionButton>().Subscribe((ActionButton action) =>
            {
                ActionButtonText = action.Description();
            });
        }
        private void DefaultPirepSummary()
        {

        }

        /// <summary>
        /// Summary generation
        /// </summary>
        /// <param name="pirep"></param>
        public void FlightComplete(Pirep pirep)
        {
            Logger.Info("Creating PIREP summary");

            // The formatter serves as the global object, carrying its static helpers plus a Pirep
            // entry that the template can reference.
            var formatterObject = new Formatter()
            {
                {"Pirep", pirep},
            };

            var context = new TemplateContext();
            context.PushGlobal(formatterObject);

            // Keep the member names as they are instead of snake case
            context.MemberRenamer = member => member.Name;

            // Takes the first embedded resource whose name contains "Summary.template", since
            // manifest resource names carry a namespace prefix.
            var resourcePath =
                Assembly.GetExecutingAssembly().GetManifestResourceNames().FirstOrDefault(q => q.Contains("Summary.template"));

            // Logging does not stop the method. A null name then reaches
            // GetManifestResourceStream, which throws ArgumentNullException.
            if (resourcePath == null)
                Logger.Error("Resource for summary template not found!");

            // A stream that cannot be opened becomes InvalidOperationException. The template is
            // read and parsed again on every call.
            using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath) ??
                                        throw new InvalidOperationException())
            using (var streamReader = new StreamReader(resourceStream))
            {
                var templateString = streamReader.ReadToEnd();
                var template = Template.Parse(templateString);
                PirepSummary = template.Render(context);
            }
        }

        /// <summary>
        /// Leaves the summary blank rather than showing the start-of-flight placeholder.
        /// </summary>
        private void ResetAndClearFlight(bool a)
        {
            DefaultPirepSummary();
            PirepSummary = "";
        }
    }
}
