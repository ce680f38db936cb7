/*
 * Builds the row template for the task list. Each cell is a grid with two rows and two columns.
 * The title spans the top row, the assigned-on date sits at bottom left and the status at bottom
 * right. The labels bind to Title, AssignedOnDate, Status and StatusColor on each row's binding
 * context.
 */
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Contract.Xam.Mobile;
using Xamarin.Forms;
using Dalrenix.Contract.Xam;

namespace Dalrenix.Mobile.Xam.Pages
{
    public partial class TasksPage : AbstractAssetSubpage
    {
        /// <summary>
        /// The lambda runs for each cell the list creates, so every row gets its own label
        /// instances.
        /// </summary>
        DataTemplate LoadDataTemplate() => new DataTemplate(() =>
        {
            var titleLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };
            titleLabel.SetBinding(Label.TextProperty, "Title");
            // This is a dynamic resource, so the colour follows runtime changes to the TextColor
            // entry. The status colour instead comes from the bound item.
            titleLabel.SetDynamicResource(Label.TextColorProperty, "TextColor");
            // Spans both columns of row 0. Row and column default to 0.
            Grid.SetColumnSpan(titleLabel, 2);

            var assignedOnDateLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            assignedOnDateLabel.SetBinding(Label.TextProperty, "AssignedOnDate");
            assignedOnDateLabel.SetDynamicResource(Label.TextColorProperty, "DetailTextColor");
            Grid.SetRow(assignedOnDateLabel, 1);

            var statusLabel = new Label
            {
                FontAttributes = FontAttributes.Italic,
                HorizontalTextAlignment = TextAlignment.End,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            statusLabel.SetBinding(Label.TextProperty, "Status");
            statusLabel.SetBinding(Label.TextColorProperty, "StatusColor");
            Grid.SetRow(statusLabel, 1);
            // Column 1 combined with end alignment places the status at the right edge.
            Grid.SetColumn(statusLabel, 1);

            // The two Auto rows size to their labels. The two Star columns split the remaining
            // width equally: for a width of 360, (360 − 2×15 padding − 10 spacing) / 2 = 160 per
            // column.
            return new ViewCell
            {
                View = new Grid
                {
                    Padding = new Thickness(15, 2),
                    ColumnSpacing = 10,
                    RowSpacing = 2,
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) },
                        new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) }
                    },
                    ColumnDefinitions = new ColumnDefinitionCollection
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    },
                    Children =
                    {
                        titleLabel,
                        assignedOnDateLabel,
                        statusLabel
                    }
                }
            };
        });
    }
}
