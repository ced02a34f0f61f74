/*
 * Renders the end-of-flight PIREP summary for the summary screen and keeps the action button's
 * text. A SummaryWindowText event carries a Pirep into a Scriban template read from an embedded
 * resource. A reset event puts back the placeholder text, and ChangeActionButton relabels the
 * button from the action's Description().
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Acars.Events;
using Acars.Models;
using Acars.Views;
using AcarsLib.Enums;
using AcarsLib.Enums.Extensions;
using NLog;
using Prism.Events;
using Scriban;
using Scriban.Runtime;

namespace Acars.ViewModels
{
    /// <summary>
    /// This viewmodel handles the PIREP summary screen
    /// </summary>
    public class SummaryViewModel : ViewModelBase
    {
        private readonly IEventAggregator _events;

        private string _pirepSummary;

        public string PirepSummary
        {
            get => _pirepSummary;
            set => SetProperty(ref _pirepSummary, value);
        }

        /// <summary>
        /// The button starts as "Start Flight" until a ChangeActionButton event replaces the text.
        /// </summary>
        private string _actionButtonText = "Start Flight";

        public string ActionButtonText
        {
            get => _actionButtonText;
            set => SetProperty(ref _actionButtonText, value);
        }

        public SummaryViewModel(IEventAggregator events)
        {
            _events = events;
            RegisterListeners();
            DefaultPirepSummary();
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private void RegisterListeners()
        {
            // These three subscriptions are the only way this view model's text changes after
            // construction.
            _events.GetEvent<SummaryWindowText>().Subscribe(FlightComplete);
            _events.GetEvent<ResetAndClearFlight>().Subscribe(ResetAndClearFlight);
            _events.GetEvent<ChangeActionButton>().Subscribe(action =>
            {
                ActionButtonText = action.Description();
            });
        }

        private void DefaultPirepSummary()
        {
            // The placeholder is set through the dispatcher helper so the bound property changes
            // on the main thread.
            DispatcherHelper.RunOnMainThread(() =>
            {
                PirepSummary = "The summary will be available at the end of the flight";
            });
        }

        private void FlightComplete(Pirep pirep)
        {
            Logger.Info("Creating PIREP summary");
            // The template sees the pirep under the exact name "Pirep", next to the Formatter
            // helpers pushed as a global below.
            var formatter = new Scriban.Formatter
            {
                {"Pirep", pirep}
            };

            var context = new TemplateContext();
            context.PushGlobal(formatter);


            // Custom member renamer to disable automatic camel casing and use the original name
            context.MemberRenamer = member => member.Name;

            // Picks the first embedded resource whose name contains "Summary.template". Resource
            // names include the project namespace and folder, so an exact match would be fragile.
            string resourcePath = Assembly
                .GetExecutingAssembly()
                .GetManifestResourceNames()
                .FirstOrDefault(q => q.Contains("Summary.template"));

            // This only logs. Execution still goes on to the stream lookup below.
            if (resourcePath == null)
            {
                Logger.Error("Resource for summary template not found!");
            }

            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath!))
            using (var reader = new StreamReader(resource ?? throw new InvalidOperationException()))
            {
                // Parses a template 
                var template = Template.Parse(reader.ReadToEnd());

                // Assigning the rendered text replaces the placeholder shown during the flight.
                PirepSummary = template.Render(context);
            }
        }

        /// <summary>
        /// The bool payload of the reset event is not used.
        /// </summary>
        private void ResetAndClearFlight(bool a)
        {
            DefaultPirepSummary();
            PirepSummary = "";
        }
    }
}
