/*
 * Step 1's mode and step 3's filters: FilterViewModel over the MainViewModel that the copy
 * routines read, with its date, duplicate and split rules.
 */
using System;
using System.Collections.ObjectModel;
using PstMergeApp.Models;
using PstMergeApp.ViewModels;
using Xunit;

namespace PstMergeApp.Tests
{
    /// <summary>
    /// Each test builds its own MainViewModel, and the assertions read it as well as the filter, so
    /// a value set on the filter has to reach the main model.
    /// </summary>
    public class FilterTests
    {
        private static readonly DateTime March1 = new DateTime(2024, 3, 1);
        private static readonly DateTime March5 = new DateTime(2024, 3, 5);

        private readonly MainViewModel _main = new MainViewModel();

        private FilterViewModel Filter()
        {
            return new FilterViewModel(new ObservableCollection<FileItem>(), _main);
        }

        [Fact]
        public void ChoosingOneModeTurnsTheOtherOff()
        {
            _main.IsJoinMode = true;
            Assert.False(_main.IsMergeMode);

            _main.IsMergeMode = true;
            Assert.False(_main.IsJoinMode);

            // Turning merge off does not turn join back on, so both modes can be off at once.
            _main.IsMergeMode = false;
            Assert.False(_main.IsJoinMode);
        }

        [Fact]
        public void TurningTheDateRangeOffClearsBothDates()
        {
            var filter = Filter();
            filter.IsDateRangeEnabled = true;
            filter.StartDate = March1;
            filter.EndDate = March5;

            // Switching the range off clears both dates on the main model as well as the switch.
            filter.IsDateRangeEnabled = false;

            Assert.False(_main.IsDateRangeEnabled);
            Assert.Null(_main.StartDate);
            Assert.Null(_main.EndDate);
        }

        [Fact]
        public void NewFilterKeepsTheDateRangeAlreadySet()
        {
            _main.IsDateRangeEnabled = true;
            _main.StartDate = March1;
            _main.EndDate = March5;

            // The constructor takes its date values from the main model rather than starting
            // blank.
            var filter = Filter();

            Assert.True(filter.IsDateRangeEnabled);
            Assert.Equal(March1, filter.StartDate);
            Assert.Equal(March5, filter.EndDate);
        }

        [Fact]
        public void StartDateAfterTheEndDateClearsTheEndDate()
        {
            var filter = Filter();
            filter.EndDate = March5;

            // March 1 lies before the end date of March 5, so the end date is kept.
            filter.StartDate = March1;
            Assert.Equal(March5, _main.EndDate);

            // March 6 lies after March 5, so the end date is cleared, and the earliest end date
            // offered moves to March 6.
            filter.StartDate = March5.AddDays(1);
            Assert.Null(_main.EndDate);
            Assert.Equal(March5.AddDays(1), filter.EndDateMinDate);
        }

        [Fact]
        public void DuplicateCriteriaSwitchTicksAndUnticksEveryCriterion()
        {
            var filter = Filter();

            // A single switch sets every one of the eight criteria at once.
            filter.IsDuplicateCriteriaEnabled = true;
            Assert.All(Criteria(filter), Assert.True);

            filter.IsDuplicateCriteriaEnabled = false;
            Assert.All(Criteria(filter), Assert.False);
        }

        /// <summary>
        /// Collecting the eight flags in one array lets Assert.All check each of them.
        /// </summary>
        private static bool[] Criteria(FilterViewModel filter)
        {
            return new[]
            {
                filter.SubjectChecked, filter.SenderEmailChecked, filter.TextChecked, filter.SenderNameChecked,
                filter.RecipientNameChecked, filter.MailBodyChecked, filter.AttachmentFilesChecked, filter.DateTimeChecked
            };
        }

        [Fact]
        public void SplitSizeStartsAtTheMinimumOfItsUnitAndTakesWholeNumbersOnly()
        {
            var filter = Filter();
            // A size of 7 with no unit is set beforehand, so the asserts show that turning the
            // split on replaces both values.
            filter.FileSizeValue = "7";
            _main.SelectedFileSizeUnit = "";

            // Turning the split on chooses GB and resets the size to 1, the smallest GB value.
            filter.MergePstFileSize = true;
            Assert.Equal("GB", _main.SelectedFileSizeUnit);
            Assert.Equal("1", _main.FileSizeValue);

            // Changing the unit to MB resets the size to 50, the smallest MB value.
            filter.SelectedFileSizeUnit = "MB";
            Assert.Equal("50", filter.FileSizeValue);

            // 1.5 is not a whole number, so it is refused and 50 stays.
            filter.FileSizeValue = "1.5";
            Assert.Equal("50", _main.FileSizeValue);

            // An empty box is accepted, which lets the user clear the field and type a new value.
            filter.FileSizeValue = "";
            Assert.Equal("", _main.FileSizeValue);
        }
    }
}
