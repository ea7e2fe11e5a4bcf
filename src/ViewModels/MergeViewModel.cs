/*
 * Holds merge progress for binding: an overall percentage and one MergeInfoItem row per source
 * file, looked up by path with case ignored. Callers fill the rows with ResetMergeInfoItems and
 * then report status, item counts and duplicate counts by path. Every change is passed to the WPF
 * dispatcher, so these methods can be called from a worker thread, but Application.Current must
 * exist.
 */
using PstMergeApp.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace PstMergeApp.ViewModels
{
    public class MergeViewModel : ViewModelBase
    {
        private string _destinationPath = string.Empty;
        private bool _isCompleted;
        private int _progressPercentage;
        private int _progressValue;

        public int ProgressValue
        {
            get => _progressValue;
            set => SetProperty(ref _progressValue, value);
        }
        public ObservableCollection<MergeInfoItem> MergeInfoItems { get; }

        public string DestinationPath
        {
            get => _destinationPath;
            set => SetProperty(ref _destinationPath, value);
        }

        public bool IsCompleted
        {
            get => _isCompleted;
            set => SetProperty(ref _isCompleted, value);
        }

        public int ProgressPercentage
        {
            get => _progressPercentage;
            set => SetProperty(ref _progressPercentage, value);
        }

        public MergeViewModel()
        {
            MergeInfoItems = new ObservableCollection<MergeInfoItem>();
            LoadMergeData();
        }

        private void LoadMergeData()
        {
        }
        /// <summary>
        /// The value is clamped to 0..100 before it is published, so 150 shows as 100 and -5 shows
        /// as 0. Invoke blocks the caller until the UI thread has set both ProgressValue and
        /// ProgressPercentage to that value.
        /// </summary>
        public void UpdateProgress(int value)
        {
            if (value < 0)
            {
                value = 0;
            }

            if (value > 100)
            {
                value = 100;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                ProgressValue = value;
                ProgressPercentage = value;
            });
        }

        /// <summary>
        /// Replaces all rows on the UI thread, and pstPaths is enumerated inside the dispatched
        /// call. Each row starts with zero counts and status "Pending", and its name is the file
        /// part of its path.
        /// </summary>
        public void ResetMergeInfoItems(IEnumerable<string> pstPaths)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MergeInfoItems.Clear();

                foreach (string path in pstPaths)
                {
                    MergeInfoItems.Add(new MergeInfoItem
                    {
                        PstPath = path,
                        PstName = System.IO.Path.GetFileName(path),
                        ItemCount = 0,
                        TotalItems = 0,
                        DuplicateItems = 0,
                        Status = "Pending"
                    });
                }
            });
        }

        /// <summary>
        /// Returns the first row whose path matches with case ignored, or null if none does. The
        /// other methods call it inside their dispatched lambdas.
        /// </summary>
        public MergeInfoItem GetMergeInfoItem(string pstPath)
        {
            return MergeInfoItems.FirstOrDefault(x =>
                string.Equals(x.PstPath, pstPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// BeginInvoke queues the change and returns without waiting, unlike the counters below. An
        /// unknown path is ignored.
        /// </summary>
        public void UpdatePstStatus(string pstPath, string status)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var item = GetMergeInfoItem(pstPath);
                if (item != null)
                {
                    item.Status = status;
                }
            }));
        }

        /// <summary>
        /// Each increment runs on the UI thread, one at a time, so concurrent callers cannot lose
        /// counts. Unknown paths are ignored.
        /// </summary>
        public void IncrementItemCount(string pstPath)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var item = GetMergeInfoItem(pstPath);
                if (item != null)
                {
                    item.ItemCount++;
                }
            });
        }

        public void IncrementDuplicateCount(string pstPath)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var item = GetMergeInfoItem(pstPath);
                if (item != null)
                {
                    item.DuplicateItems += 1;
                }
            });
        }
    }
}
