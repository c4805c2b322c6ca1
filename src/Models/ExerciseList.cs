/*
 * Provides the grouped data model for an exercise list and picks the header and cell templates for
 * it. Each ExerciseListGroup is a titled list of ExerciseListItem entries. The header selector
 * reads a group's IsExecutedGroup flag and the item selector reads each item's flags, so those
 * flags alone decide how a header or row is drawn.
 */
using Microsoft.Maui.Controls;
using PTM2.Utils;
using PTM2.Views.Templates;
using System.Collections.Generic;

namespace PTM2.Models
{
    public class ExerciseListGroup : List<ExerciseListItem>
    {
        public ExerciseListGroup(string title, bool isExecuted = false)
        {
            Title = title;
            IsExecutedGroup = isExecuted;
        }

        public string Title { get; set; }
        public bool IsExecutedGroup { get; set; }
    }

    public class ExerciseListItem
    {
        public bool IsLargeElement { get; set; }
        public bool IsExecutedExercise { get; set; }
        public PTExercise Exercise { get; set; }
        public string ProgramName { get; set; }
    }

    public class ExerciseListHeaderTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate headerTemplate;
        private readonly DataTemplate executedHeaderTemplate;

        /// <summary>
        /// Both templates are created once per selector and reused for every group it styles.
        /// </summary>
        public ExerciseListHeaderTemplateSelector()
        {
            headerTemplate = new ExerciseCellHeader();
            executedHeaderTemplate = new ExerciseCellExecutedHeader();
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is ExerciseListGroup group)
            {
                return group.IsExecutedGroup ? executedHeaderTemplate : headerTemplate;
            }

            // Anything that is not an ExerciseListGroup gets no template.
            return null;
        }
    }

    public class ExerciseListTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate smallCellTemplate;
        private readonly DataTemplate largeCellTemplate;
        private readonly DataTemplate executedCellTemplate;

        public ExerciseListTemplateSelector()
        {
            smallCellTemplate = new ExerciseCellSmall();
            largeCellTemplate = new ExerciseCellLarge();
            executedCellTemplate = new ExerciseCellExecutedSmall();
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is ExerciseListItem vm)
            {
                // Size takes precedence over state. An item that is both large and executed gets
                // the large cell, so the executed cell only appears for small items.
                if (vm.IsLargeElement)
                {
                    return largeCellTemplate;
                }

                if (vm.IsExecutedExercise)
                {
                    return executedCellTemplate;
                }

                return smallCellTemplate;
            }

            // Objects that are not ExerciseListItem get no template.
            return null;
        }
    }
}
