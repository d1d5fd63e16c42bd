/*
 * View model for the now-playing screen. It exposes the audio service and the option lists for
 * automatic stop, playback speed and volume amplification as labelled values for pickers.
 * InitViewModel must run first, because it fetches the services and builds all three lists. Speeds
 * come as a short or a long list, chosen by a stored setting. Each speed list ends with a
 * float.MaxValue entry: selecting it flips that setting and rebuilds the list instead of changing
 * speed. Picking a real speed saves it and asks the audio service to apply it.
 */
using Podcasts.Controls;
using Podcasts.Infra;
using Podcasts.Models;
using Podcasts.Services;
using System.Collections.Generic;
using System.Linq;
using Podcasts.Helpers;
using Podcasts.i18n;

namespace Podcasts.Pages.CurrentlyPlaying
{
    public class CurrentlyPlayingViewModel : BaseViewModel, ISelectedEpisodeHolder
    {
        #region Properties

        public IAudioService AudioService
        {
            get => _audioService;
            set => SetProperty(ref _audioService, value);
        }

        public ICastService CastService { get; set; }

        public List<AvailableValue<AutomaticShutdown>> AutomaticStopValues { get; set; }

        public List<AvailableValue<float>> PlayingSpeeds { get; set; }

        public List<AvailableValue<float>> VolumeAmplificationValues
        {
            get => _volumeAmplificationValues;
            set => SetProperty(ref _volumeAmplificationValues, value);
        }

        public AvailableValue<float> SelectedPlayingSpeed
        {
            get => _selectedPlayingSpeed;
            set
            {
                // The toggle entry is never kept as the selection. RaisePropertyChanged with no
                // name raises SelectedPlayingSpeed, so bindings read back the entry that
                // BuildPlayingSpeedsChoices chose from the rebuilt list.
                if (value?.Value == float.MaxValue)
                {
                    SettingsService.MoreChoicesForPlayingSpeed = !SettingsService.MoreChoicesForPlayingSpeed;
                    BuildPlayingSpeedsChoices();
                    RaisePropertyChanged(nameof(PlayingSpeeds));
                    RaisePropertyChanged();
                }
                else if (SetProperty(ref _selectedPlayingSpeed, value))
                {
                    // A null selection is stored but leaves the saved speed and playback
                    // unchanged.
                    if (value != null)
                    {
                        SettingsService.PlayingSpeed = value.Value;
                        AudioService.SetPlaybackSpeed();
                    }
                }
            }
        }

        /// <summary>
        /// Read from settings on every get. Refresh raises these properties so the labels show
        /// changed step values.
        /// </summary>
        public string FastBackwardStepInSeconds => $"{SettingsService.FastBackwardStepInSeconds}″";

        public string FastForwardStepInSeconds => $"{SettingsService.FastForwardStepInSeconds}″";
        public PodcastEpisodeViewModel SelectedEpisode
        {
            get => _selectedEpisode;
            set => SetProperty(ref _selectedEpisode, value);
        }

        #endregion

        #region Fields

        private AvailableValue<float> _selectedPlayingSpeed;
        private List<AvailableValue<float>> _volumeAmplificationValues;
        private PodcastEpisodeViewModel _selectedEpisode;
        private IAudioService _audioService;

        #endregion

        #region Methods

        public void InitViewModel()
        {
            // AudioService must be set before any speed is selected, because the
            // SelectedPlayingSpeed setter calls it.
            AudioService = ServiceLocatorPodcast.AudioService;

            CastService = ServiceLocator.Resolve<ICastService>();

            AutomaticStopValues = new List<AvailableValue<AutomaticShutdown>>
            {
                new(AutomaticShutdown.AtPlayqueueEnd, Translations.Global_AutomaticStop_AfterPlayqueue),
                new(AutomaticShutdown.In5minutes, Translations.Global_AutomaticStop_5minutes),
                new(AutomaticShutdown.In10minutes, Translations.Global_AutomaticStop_10minutes),
                new(AutomaticShutdown.In15minutes, Translations.Global_AutomaticStop_15minutes),
                new(AutomaticShutdown.In20minutes, Translations.Global_AutomaticStop_20minutes),
                new(AutomaticShutdown.In25minutes, Translations.Global_AutomaticStop_25minutes),
                new(AutomaticShutdown.In30minutes, Translations.Global_AutomaticStop_30minutes),
                new(AutomaticShutdown.In35minutes, Translations.Global_AutomaticStop_35minutes),
                new(AutomaticShutdown.In40minutes, Translations.Global_AutomaticStop_40minutes),
                new(AutomaticShutdown.In45minutes, Translations.Global_AutomaticStop_45minutes),
                new(AutomaticShutdown.In60minutes, Translations.Global_AutomaticStop_60minutes),
                new(AutomaticShutdown.AfterCurrent, Translations.Global_AutomaticStop_AfterThisEpisode),
                new(AutomaticShutdown.AfterNextOne, Translations.Global_AutomaticStop_After2Episodes)
            };

            BuildPlayingSpeedsChoices();
            BuildAvailableVolumeAmplifications();
        }

        public void BuildAvailableVolumeAmplifications()
        {
            var values = new List<AvailableValue<float>>
            {
                new(-2, "-200%"),
                new(-1, "-100%"),
                new(-0.5f, "-50%"),
                new(-0.25f, "-25%"),
                new(1, "0%"),
                new(1.25f, "+25%"),
                new(1.5f, "+50%"),
                new(2.25f, "+75%"),
                new(3, "+100%"),
                new(4.5f, "+150%"),
                new(6, "+200%"),
                new(9, "+300%"),
            };

            // Values are multiplication factors rather than the percentages shown: "+100%" holds 3
            // and "0%" holds 1. The entry within 0.001 of the stored factor gets a current-value
            // suffix, and a factor that is not listed marks nothing.
            var currentAmplification = values.FirstOrDefault(v => System.Math.Abs(v.Value - SettingsService.VolumeIncreaseMultiplicationFactor) <= 0.001);
            if (currentAmplification != null) 
                currentAmplification.Label += " - " + Translations.Global_CurrentValue;

            // A fresh list is built on every call, so a suffix from an earlier call never carries
            // over.
            VolumeAmplificationValues = values;
        }

        internal List<AvailableValue<float>> BuildPlayingSpeedsChoices()
        {
            List<AvailableValue<float>> playingSpeedChoices;
            if (SettingsService.MoreChoicesForPlayingSpeed)
            {
                playingSpeedChoices = new List<AvailableValue<float>>();

                bool normalSpeedAlreadyInserted = false;
                // Ninety-nine steps of 0.05 starting at 0.2 give speeds from 0.20x up to 5.10x
                // (0.2 + 98 × 0.05).
                for (int i = 0; i < 99; i++)
                {
                    var value = 0.2f + i * 0.05f;
                    // Commas are swapped for dots, so cultures that use a comma decimal separator
                    // still show "1.25x".
                    var label = value.ToString("0.00").Replace(',', '.') + "x";
                    var shortLabel = label;
                    // Float steps drift, so 1.0 is matched within a tolerance. The flag limits the
                    // normal-speed suffix to a single entry.
                    if (!normalSpeedAlreadyInserted && System.Math.Abs(value - 1f) < 0.0001f)
                    {
                        label += " - " + Translations.PlayingSpeed_NormalSpeed;
                        normalSpeedAlreadyInserted = true;
                    }

                    playingSpeedChoices.Add(new AvailableValue<float>(value, label, shortLabel));
                }

                // The toggle entry has an empty short label. The setter treats its float.MaxValue
                // as a switch back to the short list.
                playingSpeedChoices.Add(new AvailableValue<float>(float.MaxValue, Translations.Global_LessChoice, string.Empty));
            }
            else
            {
                playingSpeedChoices = new List<AvailableValue<float>>
                {
                    new(0.2f, "0.2x"),
                    new(0.3f, "0.3x"),
                    new(0.4f, "0.4x"),
                    new(0.5f, "0.5x"),
                    new(0.6f, "0.6x"),
                    new(0.7f, "0.7x"),
                    new(0.8f, "0.8x"),
                    new(0.9f, "0.9x"),
                    new(1f, "1.0x - " + Translations.PlayingSpeed_NormalSpeed, "1.0x"),
                    new(1.1f, "1.1x"),
                    new(1.2f, "1.2x"),
                    new(1.3f, "1.3x"),
                    new(1.4f, "1.4x"),
                    new(1.5f, "1.5x"),
                    new(2f, "2.0x"),
                    new(2.5f, "2.5x"),
                    new(3f, "3.0x"),
                    new(3.5f, "3.5x"),
                    new(4f, "4.0x"),
                    new(4.5f, "4.5x"),
                    new(5f, "5.0x"),
                    new(float.MaxValue, Translations.Global_MoreChoice, string.Empty)
                };
            }

            //  set current
            _selectedPlayingSpeed = null;
            // The selection is written to the field, not the property, so a match fires no
            // notification and does not re-apply the speed. For example, a stored 1.25 matches in
            // the long list but not in the short one.
            foreach (var ps in playingSpeedChoices)
            {
                if (System.Math.Abs(ps.Value - SettingsService.PlayingSpeed) < 0.001f)
                {
                    _selectedPlayingSpeed = ps;
                    break;
                }
            }

            // When the stored speed is not in the list, the property setter picks 1.0 instead.
            // This also saves 1.0 and applies it to audio, so switching to the short list while at
            // 1.25 resets playback to 1.0x.
            if (_selectedPlayingSpeed == null)
            {
                SelectedPlayingSpeed = playingSpeedChoices.FirstOrDefault(ps =>
                    System.Math.Abs(ps.Value - 1) < 0.001f);
            }

            // PlayingSpeeds raises no notification itself. The toggle path in the setter raises it
            // after rebuilding.
            PlayingSpeeds = playingSpeedChoices;
            return playingSpeedChoices;
        }

        /// <summary>
        /// Only the two step labels are re-raised here; the option lists are not rebuilt.
        /// </summary>
        internal void Refresh()
        {
            RaisePropertyChanged(nameof(FastBackwardStepInSeconds));
            RaisePropertyChanged(nameof(FastForwardStepInSeconds));
        }

        #endregion
    }
}
