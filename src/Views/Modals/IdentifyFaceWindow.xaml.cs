/*
 * Modal dialog where the operator picks a person for one face capture and, optionally, for other
 * event ids of its group. It shows the capture, its quality evaluation and, when a 512-value
 * embedding exists, bank suggestions, next to a candidate list searchable by text and kind.
 * Picking from either list sets one shared selection that enables confirm. Confirming hands the
 * event, candidate and ids to the coordinator's IdentifyAndEnrollFace and closes with a true
 * dialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PriraLix.Models;
using PriraLix.Services.Data;

namespace PriraLix.Views.Modals
{
    public partial class IdentifyFaceWindow : Window
    {
        private readonly RecognitionEvent _targetEvent;
        /// <summary>
        /// Copied to a list in the constructor, so the caller's sequence is enumerated once, up
        /// front.
        /// </summary>
        private readonly IReadOnlyList<string>? _groupIds;
        private bool _showFullFrame;
        private BiometricCandidate? _selected;

        public IdentifyFaceWindow(RecognitionEvent face, IEnumerable<string>? groupIds = null)
        {
            InitializeComponent();
            _targetEvent = face;
            _groupIds = groupIds != null ? groupIds.ToList() : null;
            SubtitleText.Text = $"{face.CameraId} • {face.Caseta} • {face.HoraFormatted} hrs";
            LoadCapture();
            LoadQualityAndSuggestions();
            RunSearch();
        }

        private void LoadCapture()
        {
            // Full frame prefers the capture path and falls back to the thumbnail; the crop view
            // does the reverse. If neither file exists, the image shown before stays in place.
            var path = _showFullFrame ? (_targetEvent.CapturePath ?? _targetEvent.ThumbPath) : (_targetEvent.ThumbPath ?? _targetEvent.CapturePath);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                CaptureImg.Source = bmp;
            }
            // The button label names the view the next click switches to.
            ToggleFrameBtn.Content = _showFullFrame ? "👤 Ver Recorte de Rostro" : "🖼 Ver Fotograma Completo";
        }

        private void LoadQualityAndSuggestions()
        {
            var quality = TrackingAndGroupingService.EvaluateFaceQuality(_targetEvent);
            QualitySummaryText.Text = $"Puntaje: {quality.QualityScore}/100 • {(quality.Acceptable ? "Apto para Banco Biométrico" : "Solo identificación visual")}";
            QualityParamsList.ItemsSource = quality.Parameters;

            // Without a complete 512-value embedding, no bank match is tried and only the title
            // changes.
            if (_targetEvent.Embedding512 != null && _targetEvent.Embedding512.Length == 512)
            {
                // Asks the bank for up to 5 closest matches; only the Top list is used here.
                var suggs = App.Coordinator.Bank.MatchQueries(new[] { _targetEvent.Embedding512 }, 5).Top;
                SuggestionsList.ItemsSource = suggs;
                if (suggs.Count == 0)
                {
                    SuggestionsTitle.Text = "SIN SUGERENCIAS CERCANAS";
                }
            }
            else
            {
                SuggestionsTitle.Text = "SUGERENCIAS BIOMÉTRICAS (CAPTURA HISTÓRICA)";
            }
        }

        private void RunSearch()
        {
            // Elementos wins if checked, then marbetes; with neither checked, all kinds are
            // searched. Results are capped at 50.
            string kind = KindElem.IsChecked == true ? "elementos" : (KindMarb.IsChecked == true ? "marbetes" : "all");
            CandidatesList.ItemsSource = App.Coordinator.Bank.SearchCandidates(SearchBox.Text, kind, 50);
        }

        private void ToggleFrameBtn_Click(object sender, RoutedEventArgs e)
        {
            _showFullFrame = !_showFullFrame;
            LoadCapture();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RunSearch();
        /// <summary>
        /// Checked events can fire during InitializeComponent, before other controls are ready, so
        /// searching waits for IsLoaded. The constructor runs the first search.
        /// </summary>
        private void KindChanged(object sender, RoutedEventArgs e) { if (IsLoaded) RunSearch(); }

        private void CandidatesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, or an item that is not a candidate, resets the selection to
            // null and disables confirm.
            _selected = CandidatesList.SelectedItem as BiometricCandidate;
            UpdateSelectedState();
        }

        private void SelectSuggestion_Click(object sender, RoutedEventArgs e)
        {
            // Suggestion buttons carry their candidate in Tag. Choosing one leaves the list's
            // selection as it is, so whichever choice was made last is used.
            if (sender is FrameworkElement fe && fe.Tag is BiometricCandidate c)
            {
                _selected = c;
                UpdateSelectedState();
            }
        }

        private void UpdateSelectedState()
        {
            ConfirmBtn.IsEnabled = _selected != null;
            SelectedInfoText.Text = _selected != null ? $"Seleccionado: {_selected.Nombre} ({_selected.Puesto})" : "Selecciona un candidato para confirmar identificación";
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            App.Coordinator.IdentifyAndEnrollFace(_targetEvent, _selected, _groupIds);
            // Setting DialogResult requires the window to have been opened with ShowDialog, and it
            // tells the caller the identification was applied.
            DialogResult = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
