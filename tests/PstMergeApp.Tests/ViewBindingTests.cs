/*
 * The views' bindings: WPF throws when a page opens if a target that binds two ways by default is
 * bound, without Mode=OneWay, to a property with no public setter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PstMergeApp.Models;
using PstMergeApp.ViewModels;
using Xunit;

namespace PstMergeApp.Tests
{
    public class ViewBindingTests
    {
        /// <summary>
        /// A bare name such as IsChecked is checked on any element; a name such as TextBox.Text is
        /// checked only on that element, so a binding of TextBlock.Text is skipped.
        /// </summary>
        private static readonly string[] TwoWayTargets =
        {
            "IsChecked", "IsExpanded", "SelectedDate", "DisplayDateStart", "SelectedValue",
            "ProgressBar.Value", "TextBox.Text", "Run.Text"
        };

        /// <summary>
        /// A bound name passes if any one of these types has a property of that name with a public
        /// setter.
        /// </summary>
        private static readonly Type[] Sources =
        {
            typeof(MainViewModel), typeof(ViewViewModel), typeof(FilterViewModel), typeof(MergeViewModel),
            typeof(FileItem), typeof(SourceNode)
        };

        [Fact]
        public void TwoWayBindingsHaveAPublicSetter()
        {
            // The views are read from beside the test output, and NotEmpty stops the test from
            // passing when no view is found there.
            var views = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Views"), "*.xaml");
            Assert.NotEmpty(views);
            var faults = new List<string>();
            foreach (var view in views)
            {
                foreach (var element in XDocument.Load(view).Descendants())
                {
                    foreach (var attribute in element.Attributes().Where(a => a.Value.StartsWith("{Binding ")))
                    {
                        // Inside a Style, a Setter's binding sits in Value, so its target is the
                        // name given in the Property attribute, for example IsChecked.
                        string target = element.Name.LocalName == "Setter" ? (string)element.Attribute("Property") : attribute.Name.LocalName;
                        if (attribute.Value.Contains("Mode=OneWay")
                            || !TwoWayTargets.Contains(target) && !TwoWayTargets.Contains(element.Name.LocalName + "." + target))
                        {
                            continue;
                        }
                        // Takes the last segment of the path, so "{Binding Path=Range.StartDate}"
                        // gives StartDate.
                        string name = Regex.Match(attribute.Value, @"^\{Binding (?:Path=)?(?:\w+\.)*(\w+)").Groups[1].Value;
                        if (!Sources.Any(type => type.GetProperty(name)?.SetMethod?.IsPublic == true))
                        {
                            faults.Add(Path.GetFileName(view) + ": " + name);
                        }
                    }
                }
            }

            // Faults are collected rather than asserted one by one, so a single run lists every
            // bad binding across all the views.
            Assert.Empty(faults);
        }
    }
}
