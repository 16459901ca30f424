/*
 * Builds the live view's event feed from the coordinator's events that are not discarded. Face
 * events are grouped into sessions by TrackingAndGroupingService; each session gives one card,
 * sorted by its latest sighting but showing its best event. Each plate event gives its own card.
 * Both lists are merged, sorted newest first and capped before any card view model is built. The
 * list is rebuilt whenever the coordinator raises EventsUpdated. Card clicks either raise
 * OpenLiveRequested or open modal windows, which act on every event of a session rather than only
 * the one shown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PriraLix.Models;
using PriraLix.Services.Data;
using PriraLix.Views;
using PriraLix.Views.Modals;

namespace PriraLix.Controls
{
    /// <summary>
    /// The live view's event column: face sightings grouped into one card per session, plates one
    /// card each, newest first.
    /// </summary>
    public partial class UnifiedFeedPanel : UserControl
    {
        // Enough cards to fill the column several times over without decoding hundreds of thumbs.
        private const int MaxCards = 40;

        public event EventHandler<CameraInfo>? OpenLiveRequested;

        public UnifiedFeedPanel()
        {
            InitializeComponent();
            // The panel subscribes to the coordinator on Loaded and unsubscribes on Unloaded, so
            // the handler is attached only while the panel is in the visual tree and the pair
            // stays balanced if Loaded fires again.
            Loaded += (_, _) =>
            {
                Refresh();
                App.Coordinator.EventsUpdated += Coordinator_EventsUpdated;
            };
            Unloaded += (_, _) =>
            {
                // This is the only place where App.Coordinator is checked for null; the Loaded
                // handler above uses it directly.
                if (App.Coordinator != null) App.Coordinator.EventsUpdated -= Coordinator_EventsUpdated;
            };
        }

        private void Coordinator_EventsUpdated(object? sender, EventArgs e)
        {
            // The handler never touches controls itself. Refresh is queued asynchronously on the
            // panel's dispatcher, so a raise from another thread still updates CardsList and
            // CountText on the UI thread.
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void Refresh()
        {
            // Discarded events are removed before grouping, so they never count towards a session
            // or towards the event total in CountText.
            var events = App.Coordinator.Events.Where(e => !e.Discarded).ToList();
            // Each session is placed by its latest timestamp but the card shows its best event.
            // The cast to a nullable session lets face and plate tuples share one element type,
            // which Concat needs.
            var faceItems = TrackingAndGroupingService.GroupFacesBySession(events)
                .Select(s => (At: s.LatestEvent.Timestamp, Event: s.BestEvent, Session: (GroupedFaceSession?)s));
            // Plates are never grouped: each one is its own item with a null session, and
            // BuildCard treats a null session as a card with no badge.
            var plateItems = events.Where(e => e.Kind == RecognitionKind.Plate)
                .Select(e => (At: e.Timestamp, Event: e, Session: (GroupedFaceSession?)null));

            // Cards are built only for the newest MaxCards, so thumbnails of the rest are never read.
            var cards = faceItems.Concat(plateItems)
                .OrderByDescending(x => x.At)
                .Take(MaxCards)
                .Select(x => BuildCard(x.Event, x.Session))
                .ToList();

            CardsList.ItemsSource = cards;
            // The first number is the cards shown, at most MaxCards; the second counts all
            // non-discarded events. For example, 40 cards over 120 events reads "40 tarjeta(s) •
            // 120 evento(s)".
            CountText.Text = $"{cards.Count} tarjeta(s) • {events.Count} evento(s)";
        }

        /// <summary>
        /// The plate/face and identified/unknown flags choose every tag, colour and button
        /// visibility. Only the time shown comes from the session's latest event instead of ev.
        /// Decoding the thumbnail here is why Refresh builds cards only for the items it keeps.
        /// </summary>
        private static FeedCardVm BuildCard(RecognitionEvent ev, GroupedFaceSession? session)
        {
            bool isPlate = ev.Kind == RecognitionKind.Plate;
            // Identify and Discard appear only on unidentified faces; an unregistered plate gets
            // the SIN MARBETE tag but no buttons. A session of 5 shows "×5". A session whose
            // IsGrouped is false still has the text but its badge is collapsed, and plates get
            // empty text.
            bool unknownFace = !isPlate && !ev.Identified;
            return new FeedCardVm
            {
                Title = isPlate ? (ev.Placa ?? ev.Label) : ev.Label,
                Subtitle = ev.SubLabel,
                MetaLine = $"{ev.CameraId} • {ev.Caseta} • {ev.Score:0}%",
                Hora = (session?.LatestEvent ?? ev).HoraFormatted,
                FallbackIcon = isPlate ? "🚗" : "👤",
                TypeTag = isPlate ? "PLACA LPR" : "ARCFACE IA",
                TypeBgHex = isPlate ? "#2638BDF8" : "#268B5CF6",
                TypeFgHex = isPlate ? "#38BDF8" : "#C4B5FD",
                StatusTag = isPlate ? (ev.Identified ? "REGISTRADA" : "SIN MARBETE") : (ev.Identified ? "IDENTIFICADO" : "DESCONOCIDO"),
                StatusBgHex = ev.Identified ? "#2810B981" : "#28F59E0B",
                StatusFgHex = ev.Identified ? "#34D399" : "#FBBF24",
                BorderBrushHex = ev.Identified ? "#202C46" : "#66F59E0B",
                Event = ev,
                Session = session,
                ThumbBitmap = TrackingView.LoadThumb(ev.ThumbPath, 112),
                GroupBadgeText = session != null ? $"×{session.GroupCount}" : "",
                GroupBadgeVisibility = session?.IsGrouped == true ? Visibility.Visible : Visibility.Collapsed,
                IdentifyBtnVisibility = unknownFace ? Visibility.Visible : Visibility.Collapsed,
                DiscardBtnVisibility = unknownFace ? Visibility.Visible : Visibility.Collapsed
            };
        }

        /// <summary>
        /// Buttons in a card template inherit the card's DataContext, so the clicked element leads
        /// back to its FeedCardVm. Any other sender gives null, and the handlers then do nothing.
        /// </summary>
        private static FeedCardVm? CardOf(object sender) => (sender as FrameworkElement)?.DataContext as FeedCardVm;

        private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // ResolveCamera turns the event's stored CameraId into the CameraInfo that listeners
            // of OpenLiveRequested receive.
            if (CardOf(sender)?.Event is RecognitionEvent ev)
                OpenLiveRequested?.Invoke(this, App.Coordinator.Catalog.ResolveCamera(ev.CameraId));
        }

        private void Identify_Click(object sender, RoutedEventArgs e)
        {
            if (CardOf(sender) is not { Event: RecognitionEvent ev } card) return;
            // A grouped card passes the ids of every event in its session to the identify window;
            // a single face card passes only its own id.
            var ids = card.Session?.GroupedEvents.Select(x => x.Id).ToList() ?? new() { ev.Id };
            new IdentifyFaceWindow(ev, ids) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void Discard_Click(object sender, RoutedEventArgs e)
        {
            if (CardOf(sender) is not { Event: RecognitionEvent ev } card) return;
            // ToList copies the session's events before the loop, so GroupedEvents is not being
            // enumerated while DiscardFace runs for each id.
            foreach (var item in card.Session?.GroupedEvents.ToList() ?? new() { ev })
                App.Coordinator.DiscardFace(item.Id);
        }

        private void GroupBadge_Click(object sender, RoutedEventArgs e)
        {
            // Only cards that carry a session open the grouped view; a plate card has no session
            // and does nothing here.
            if (CardOf(sender)?.Session is GroupedFaceSession session)
                new GroupedFacesWindow(session) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void BatchBtn_Click(object sender, RoutedEventArgs e)
        {
            // Batch identification does not depend on any card; it opens as a modal owned by the
            // panel's window.
            new BatchIdentifyWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }
    }
}
