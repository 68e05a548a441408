/*
 * Turns a DataColumnCollection into GridView columns of the DynamicListView at run time. Setting
 * DataColumnSource runs OnDataColumnSourceChanged, which calls CreateColumn. CreateColumn binds
 * the rows to Data, clears the old columns and adds one column per Header entry, choosing the cell
 * and header look by the entry's position. Cells come from FrameworkElementFactory templates that
 * use indexer paths such as "[2]", so each row item is read by column position. Headers after
 * position 3 get a colour swatch taken from LabelColor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using RENRIVAN.HstudioNG.Utilities.WPF;


namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public partial class DataColumnBuilderView : UserControl
    {
        public DataColumnBuilderView()
        {
            InitializeComponent();
        }

        #region Dependency Property

        /// <summary>
        /// Registered as an attached property with a null default. The change callback acts only
        /// when the target is a DataColumnBuilderView, so setting it on any other element stores
        /// the value without building columns.
        /// </summary>
        public static readonly DependencyProperty DataColumnSourceProperty =
            DependencyProperty.RegisterAttached("DataColumnSource", typeof(DataColumnCollection), typeof(DataColumnBuilderView), new PropertyMetadata(null, OnDataColumnSourceChanged));

        public static DataColumnCollection GetDataColumnSource(DependencyObject obj)
        {
            return (DataColumnCollection)obj.GetValue(DataColumnSourceProperty);
        }

        public static void SetDataColumnSource(DependencyObject obj, DataColumnCollection value)
        {
            obj.SetValue(DataColumnSourceProperty, value);
        }

        private static void OnDataColumnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is DataColumnBuilderView control)) return;
            // A null value, or one that is not a DataColumnCollection, returns before touching the
            // grid, so the earlier columns and ItemsSource stay as they were.
            if (!(e.NewValue is DataColumnCollection columnData)) return;
            CreateColumn(control, columnData);
            // With a positive RowCount the columns are built a second time; CreateColumn clears
            // the columns first, so the grid still ends with one column per header.
            if (columnData?.RowCount <= 0) return;
            CreateColumn(control, columnData);
        }
        #endregion
        private static void CreateColumn(DataColumnBuilderView control, DataColumnCollection columnData)
        {
            // CreateColumn expects DynamicListView.View to be a GridView, since it clears and
            // refills that view's Columns.
            var gridView = control.DynamicListView.View as GridView;
            // Each row item is read through indexer bindings such as "[2]", so it must give values
            // by integer position in the same order as Header.
            control.DynamicListView.ItemsSource = columnData.Data;

            //clear all columns

            gridView.Columns.Clear();
            // The header's position picks the binding index, the kind of cell and the kind of
            // header.
            var colIndex = 0;

                foreach (string header in columnData.Header)
                {
                    var column = new GridViewColumn();

                    var template = new DataTemplate();
                    // Frame template. The coloured rectangle that is to left 
                    var framefactory = new FrameworkElementFactory(typeof(Grid));
                
                    template.VisualTree = framefactory;
                    var margin = new Thickness(3, 0, 3, 0);
                    // Only position 1 shows a swatch instead of text, with its cell value turned
                    // into a brush. For six headers, column 0 is text, 1 is a swatch and 2 to 5
                    // are text.
                    if (colIndex == 1) //condition for field frame
                    {
                        FrameworkElementFactory recElement =
                            GetFrameColoredRectangle(colIndex);
                        framefactory.AppendChild(recElement);
                    }
                    else
                    {
                        FrameworkElementFactory textColumn = GetDataTextBlock(colIndex);
                        framefactory.AppendChild(textColumn);
                    }

                    // Label columns map onto LabelColor with an offset of four: colIndex 5 uses
                    // LabelColor[1], so LabelColor needs at least Header.Count minus 4 entries.
                    if (colIndex > 3) //first four columns are the default columns 
                    {
                        var colorBrush =
                            columnData.LabelColor[colIndex - 4]; //label data starts at index 4
                        CreateColoredHeader(header, column, template, colorBrush);
                    }
                    else
                    {
                        NonColoredHeader(header, column, template, margin);

                    }

                    column.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch); //align columns fill whole row

                    
                    gridView.Columns.Add(column);
                    colIndex++;
                }
            
        }
        /// <summary>
        /// Frame template. The coloured rectangle that is to left 
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private static FrameworkElementFactory GetFrameColoredRectangle(int index)
        {
            // For index 1 the path is "[1]", so the fill comes from the row item's second value
            // passed through HexToBrushConverter; the rectangle is a fixed 15 by 15.
            Binding colorBinding = new Binding($"[{index}]") {Converter = new HexToBrushConverter() };
            FrameworkElementFactory recElement = new FrameworkElementFactory(typeof(Rectangle));
            recElement.SetValue(Shape.FillProperty, colorBinding);
            recElement.SetValue(Rectangle.HeightProperty, 15d);
            recElement.SetValue(Rectangle.WidthProperty, 15d);
           return recElement;
        }
        /// <summary>
        /// Non coloured headers
        /// </summary>
        /// <param name="header"></param>
        /// <param name="gridViewColumn"></param>
        /// <param name="dataTemplate"></param>
        /// <param name="margin"></param>
        private static void NonColoredHeader(string header, GridViewColumn gridViewColumn, DataTemplate dataTemplate, Thickness margin)
        {
            // The header text sits in a GridViewColumnHeader with the given side margin, and the
            // column takes the cell template built in CreateColumn.
            var headerText = new GridViewColumnHeader {Content = header};
            headerText.SetValue(FrameworkElement.MarginProperty, margin);
            gridViewColumn.Header = headerText;
            gridViewColumn.CellTemplate = dataTemplate;
        }
        /// <summary>
        /// Colored  headers for coloured  Labels
        /// </summary>
        /// <param name="header"></param>
        /// <param name="gridViewColumn"></param>
        /// <param name="dataTemplate"></param>
        /// <param name="colorBrush2"></param>
        private static void CreateColoredHeader(string header, GridViewColumn gridViewColumn, DataTemplate dataTemplate, Brush colorBrush2)
        {

            GridViewColumnHeader headerColumn = GetColumnHeaderHeader(header);
            //Create the  DataTemplae Here

            DataTemplate headerTemplate = GetHeaderTemplate(header, colorBrush2);
            // Only HeaderTemplate is set, not Header, so the label shown comes from the template's
            // own binding to the header string rather than from header content.
            gridViewColumn.HeaderTemplate = headerTemplate;
            gridViewColumn.CellTemplate = dataTemplate;

        }
        /// <summary>
        /// Gets ColumnHeader
        /// </summary>
        /// <param name="header"></param>
        /// <returns></returns>
        private static GridViewColumnHeader GetColumnHeaderHeader(string header)
        {
            // Thickness(3, 0, 3, 0) gives 3 units on the left and right and none above or below,
            // the same spacing the other templates here use.
            Thickness margin = new Thickness(3, 0, 3, 0);
            GridViewColumnHeader headerColumn = new GridViewColumnHeader {
                Content = header
            };
            headerColumn.SetValue(Rectangle.MarginProperty, margin);
            return headerColumn;
        }
        /// <summary>
        /// Gets Header Template
        /// </summary>
        /// <param name="header"></param>
        /// <param name="colorBrush"></param>
        /// <returns></returns>
        private static DataTemplate GetHeaderTemplate(string header, Brush colorBrush)
        {
            // The rectangle is appended before the text block, so in this horizontal panel the
            // colour swatch sits to the left of the label.
            FrameworkElementFactory rowPanel = new FrameworkElementFactory(typeof(StackPanel));
            rowPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            FrameworkElementFactory coloredcellRectangleFactory = new FrameworkElementFactory(typeof(Rectangle));
            coloredcellRectangleFactory.SetValue(Shape.FillProperty, colorBrush);
            coloredcellRectangleFactory.SetValue(Rectangle.HeightProperty, 15d);
            coloredcellRectangleFactory.SetValue(Rectangle.WidthProperty, 15d);

            var headerMargin = new Thickness(3, 0, 3, 0);

            rowPanel.AppendChild(coloredcellRectangleFactory);
            rowPanel.SetValue(MarginProperty, headerMargin);

            // The Source is the header string itself, with no path, so the TextBlock shows it
            // whatever DataContext the header presenter supplies.
            Binding headerBinding = new Binding
            {
                Source = header
            };

            var headerTextBlock = new FrameworkElementFactory(typeof(TextBlock));
            headerTextBlock.SetValue(TextBlock.MarginProperty, headerMargin);
            headerTextBlock.SetBinding(TextBlock.TextProperty, headerBinding);



            rowPanel.SetValue(MarginProperty, headerMargin);
            rowPanel.AppendChild(headerTextBlock);
            // Each call makes a new template because each colour column carries its own brush and
            // header text.
            var headerTemplate = new DataTemplate
            {
                VisualTree = rowPanel
            };
            return headerTemplate;


        }
        private static FrameworkElementFactory GetDataTextBlock(int index)
        {
            var containerBorder = new FrameworkElementFactory(typeof(Border));
            // Text cells get a fixed 20-unit high Border, while the swatch cell at position 1
            // holds a bare 15 by 15 rectangle.
            containerBorder.SetValue(FrameworkElement.HeightProperty, 20d);

            Thickness margin= new Thickness(3, 0, 3, 0);

            // Binds the text to the row item's value at this column's position, so column 3 uses
            // "[3]".
            Binding colDataBinding =  new Binding($"[{index}]");

            FrameworkElementFactory dataTextBlock = new FrameworkElementFactory(typeof(TextBlock));
            dataTextBlock.SetBinding(TextBlock.TextProperty, colDataBinding);
            dataTextBlock.SetValue(FrameworkElement.MarginProperty, margin);




            containerBorder.AppendChild(dataTextBlock);
            return containerBorder;

        }
        /// <summary>
        /// Builds a horizontal StackPanel holding a 15 by 15 rectangle filled with the given brush,
        /// then the supplied element, so the swatch sits to the left of that content with 3 units
        /// of side margin.
        /// </summary>
        private static FrameworkElementFactory WrapTextWithColredRect(FrameworkElementFactory dataBlockFactory, Brush colorBrush)
        {
            var margin = new Thickness(3, 0, 3, 0);

            FrameworkElementFactory coloredcellRectangleFactory = new FrameworkElementFactory(typeof(Rectangle));
            coloredcellRectangleFactory.SetValue(Shape.FillProperty, colorBrush);
            coloredcellRectangleFactory.SetValue(Rectangle.HeightProperty, 15d);
            coloredcellRectangleFactory.SetValue(Rectangle.WidthProperty, 15d);


            FrameworkElementFactory rowPanel = new FrameworkElementFactory(typeof(StackPanel));
            rowPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            rowPanel.AppendChild(coloredcellRectangleFactory);
            rowPanel.SetValue(FrameworkElement.MarginProperty, margin);
            rowPanel.AppendChild(dataBlockFactory);
            return rowPanel;
        }
    }
}
