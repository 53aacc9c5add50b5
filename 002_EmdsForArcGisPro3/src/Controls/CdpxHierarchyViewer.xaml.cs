/*
 * Draws a CDPX hierarchy on a canvas as columns of boxes, one column per level, with curved lines
 * from each block to its children, and shows a clicked block's details in a status line. Loading a
 * file or a document calls RenderHierarchy, which clears the canvas, computes each block's RenderX
 * and RenderY, draws headers, connections and nodes, and then sizes the canvas to fit. Each node
 * rectangle carries its block in Tag, which lets clicks, highlighting and clearing find the block
 * and its rectangle again. The status line can add a value looked up by block name in the first
 * row of tblData.
 */
using EmdsForArcGisPro3.Controls.Models;
using EmdsForArcGisPro3.Controls.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EmdsForArcGisPro3.Controls
{
    public partial class CdpxHierarchyViewer : UserControl
    {
        private CdpxDocument _currentDocument;
        /// <summary>
        /// The block whose rectangle has the highlight fill. It is reset on each render because the
        /// old rectangles are discarded.
        /// </summary>
        private HBlock _selectedBlock;

        /// <summary>
        /// A level's column starts at LeftMargin + index × (ColumnWidth + ColumnSpacing), so level
        /// 2 starts at 20 + 2 × 300 = 620.
        /// </summary>
        private const double ColumnWidth = 200;
        private const double ColumnSpacing = 100;
        private const double NodeHeight = 30;
        private const double NodeSpacing = 10;
        private const double HeaderHeight = 40;
        private const double TopMargin = 20;
        private const double LeftMargin = 20;

        /// <summary>
        /// Only row 0 is read, and only when a node is clicked, so it can be assigned at any time
        /// before the click.
        /// </summary>
        public DataTable tblData { get; set; } = new DataTable();

        private readonly SolidColorBrush NodeBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        private readonly SolidColorBrush NodeBorderBrush = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        private readonly SolidColorBrush SelectedNodeBrush = new SolidColorBrush(Color.FromRgb(173, 216, 230));
        private readonly SolidColorBrush ConnectionBrush = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        private readonly SolidColorBrush HeaderBrush = new SolidColorBrush(Color.FromRgb(240, 240, 240));

        public CdpxHierarchyViewer()
        {
            InitializeComponent();
        }

        public void LoadFile(string filePath)
        {
            try
            {
                // If parsing throws, the assignment is skipped and the previous document and
                // drawing stay in place.
                _currentDocument = CdpxParser.LoadFromFile(filePath);
                RenderHierarchy();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading CDPX file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void LoadDocument(CdpxDocument document)
        {
            // A null document makes RenderHierarchy return before clearing, so the old drawing
            // remains.
            _currentDocument = document;
            RenderHierarchy();
        }

        private void RenderHierarchy()
        {
            if (_currentDocument == null)
                return;

            HierarchyCanvas.Children.Clear();
            _selectedBlock = null;

            // Positions must come first because connections and nodes both read RenderX and
            // RenderY. Connections are inserted at index 0, so they end up beneath the headers as
            // well as the nodes.
            CalculateNodePositions();
            DrawColumnHeaders();
            DrawConnections();
            DrawNodes();
            UpdateCanvasSize();
        }

        private void CalculateNodePositions()
        {
            if (_currentDocument?.Blocks?.BlockList == null || _currentDocument?.Levels?.LevelList == null)
                return;

            // The sorted list only supplies the column count here. A block's column is its
            // Cell.Level used as a zero-based index, so blocks with no Cell, or with a level
            // outside 0 to count − 1, are not positioned by this method.
            List<StoreHLevel> levels = _currentDocument.Levels.LevelList.OrderBy(l => l.Counter).ToList();

            for (int levelIndex = 0; levelIndex < levels.Count; levelIndex++)
            {
                List<HBlock> levelBlocks = _currentDocument.Blocks.BlockList
                    .Where(b => b.Cell != null && b.Cell.Level == levelIndex)
                    .OrderBy(b => b.Cell.VerticalPos)
                    .ToList();

                // For level 1 the column starts at 20 + 300 = 320, and blocks ordered by
                // VerticalPos get y values of 60, 100, 140 and so on, 40 apart.
                double x = LeftMargin + levelIndex * (ColumnWidth + ColumnSpacing);
                double y = TopMargin + HeaderHeight;

                foreach (HBlock block in levelBlocks)
                {
                    block.RenderX = x;
                    block.RenderY = y;
                    y += NodeHeight + NodeSpacing;
                }
            }
        }

        private void DrawColumnHeaders()
        {
            if (_currentDocument?.Levels?.LevelList == null)
                return;

            // The headers use the same Counter order, so header i sits above the blocks whose
            // Cell.Level is i.
            List<StoreHLevel> levels = _currentDocument.Levels.LevelList.OrderBy(l => l.Counter).ToList();

            for (int i = 0; i < levels.Count; i++)
            {
                StoreHLevel level = levels[i];
                double x = LeftMargin + i * (ColumnWidth + ColumnSpacing);

                // The header is 35 high within the 40-unit HeaderHeight, which leaves a 5-unit gap
                // above the first node at y = 60.
                Rectangle headerRect = new Rectangle
                {
                    Width = ColumnWidth,
                    Height = 35,
                    Fill = HeaderBrush,
                    Stroke = NodeBorderBrush,
                    StrokeThickness = 1
                };
                Canvas.SetLeft(headerRect, x);
                Canvas.SetTop(headerRect, TopMargin);
                HierarchyCanvas.Children.Add(headerRect);

                TextBlock headerText = new TextBlock
                {
                    Text = level.Name,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    Width = ColumnWidth,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Canvas.SetLeft(headerText, x);
                Canvas.SetTop(headerText, TopMargin + 10);
                HierarchyCanvas.Children.Add(headerText);
            }
        }

        private void DrawConnections()
        {
            if (_currentDocument?.Blocks?.BlockList == null)
                return;

            foreach (HBlock block in _currentDocument.Blocks.BlockList)
            {
                // Blocks with a null or empty child list draw nothing.
                if (block.ChildBlocks == null || !block.ChildBlocks.Any())
                    continue;

                DrawBundledConnections(block, block.ChildBlocks);
            }
        }

        private void DrawBundledConnections(HBlock parent, List<HBlock> children)
        {
            if (children == null || !children.Any())
                return;

            // Each curve runs from the middle of the parent's right edge to the middle of the
            // child's left edge. Both control points sit at midX, halfway across the gap, which
            // gives an S shape. A parent at (20, 60) starts at (220, 75) with midX 270, and a
            // child at (320, 100) ends at (320, 115).
            double startX = parent.RenderX + ColumnWidth;
            double startY = parent.RenderY + NodeHeight / 2;
            double midX = startX + ColumnSpacing / 2;

            foreach (HBlock child in children)
            {
                double endX = child.RenderX;
                double endY = child.RenderY + NodeHeight / 2;

                Path connection = new Path
                {
                    Stroke = ConnectionBrush,
                    StrokeThickness = 1,
                    Fill = null
                };

                PathGeometry geometry = new PathGeometry();
                PathFigure figure = new PathFigure { StartPoint = new Point(startX, startY) };
                BezierSegment curve = new BezierSegment
                {
                    Point1 = new Point(midX, startY),
                    Point2 = new Point(midX, endY),
                    Point3 = new Point(endX, endY)
                };
                figure.Segments.Add(curve);
                geometry.Figures.Add(figure);
                connection.Data = geometry;

                // Connections go underneath the nodes
                HierarchyCanvas.Children.Insert(0, connection);
            }
        }

        private void DrawNodes()
        {
            if (_currentDocument?.Blocks?.BlockList == null)
                return;

            foreach (HBlock block in _currentDocument.Blocks.BlockList)
            {
                // The Tag links the rectangle back to its block for click handling and for finding
                // the highlighted rectangle later.
                Rectangle rect = new Rectangle
                {
                    Width = ColumnWidth,
                    Height = NodeHeight,
                    Fill = NodeBrush,
                    Stroke = NodeBorderBrush,
                    StrokeThickness = 1,
                    Tag = block
                };
                rect.MouseLeftButtonDown += Node_MouseLeftButtonDown;
                rect.Cursor = Cursors.Hand;

                CreateNodeTooltip(rect, block);

                Canvas.SetLeft(rect, block.RenderX);
                Canvas.SetTop(rect, block.RenderY);
                HierarchyCanvas.Children.Add(rect);

                // The label is not hit-testable, so clicks on the text fall through to the
                // rectangle underneath. It is 10 units narrower than the box, and long names are
                // cut off with an ellipsis.
                TextBlock label = new TextBlock
                {
                    Text = block.Name,
                    FontSize = 12,
                    Width = ColumnWidth - 10,
                    Height = NodeHeight,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(5, 7, 5, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(label, block.RenderX);
                Canvas.SetTop(label, block.RenderY);
                HierarchyCanvas.Children.Add(label);
            }
        }

        private void CreateNodeTooltip(Rectangle rect, HBlock block)
        {
            StackPanel panel = new StackPanel { MaxWidth = 400 };

            panel.Children.Add(new TextBlock
            {
                Text = block.Name,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 5)
            });

            // The level shows as -1 when the block has no Cell.
            panel.Children.Add(new TextBlock
            {
                Text = $"Block ID: {block.BlockID}\nLevel: {block.Cell?.Level ?? -1}\nChildren: {block.ChildCount} | Parents: {block.ParentCount}",
                Margin = new Thickness(0, 0, 0, 5)
            });

            // The separator and the note section appear only when the note has visible text.
            if (!string.IsNullOrWhiteSpace(block.Note))
            {
                panel.Children.Add(new Rectangle
                {
                    Height = 1,
                    Fill = new SolidColorBrush(Colors.LightGray),
                    Margin = new Thickness(0, 5, 0, 5),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                });

                panel.Children.Add(new TextBlock
                {
                    Text = "Note:",
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 3)
                });

                panel.Children.Add(new TextBlock
                {
                    Text = block.Note,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0)
                });
            }

            ToolTip toolTip = new ToolTip
            {
                Content = panel,
                MaxWidth = 450
            };

            ToolTipService.SetToolTip(rect, toolTip);
            // The tooltip opens after 500 ms and stays for up to 30 seconds.
            ToolTipService.SetInitialShowDelay(rect, 500);
            ToolTipService.SetShowDuration(rect, 30000);
        }

        private void Node_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Rectangle rect = sender as Rectangle;
            // Only rectangles tagged with a block react, and node rectangles are the only ones
            // that get this handler.
            if (rect?.Tag is HBlock block)
            {
                SelectNode(block, rect);
            }
        }

        private void SelectNode(HBlock block, Rectangle rect)
        {
            if (_selectedBlock != null)
            {
                // The old rectangle is found by reference comparison on Tag. Header rectangles
                // have no Tag, so they never match.
                foreach (Rectangle previous in HierarchyCanvas.Children.OfType<Rectangle>().Where(r => r.Tag == _selectedBlock))
                {
                    previous.Fill = NodeBrush;
                }
            }

            _selectedBlock = block;
            rect.Fill = SelectedNodeBrush;

            string status = $"Selected: {block.Name} | Level: {block.Cell?.Level ?? -1} | Children: {block.ChildCount} | Parents: {block.ParentCount}";

            // An empty result means no matching column or no value, and then nothing is appended.
            string nodeValue = GetNodeValueFromTable(block.Name);
            if (!string.IsNullOrEmpty(nodeValue))
            {
                status += " | Value: " + nodeValue;
            }

            if (!string.IsNullOrWhiteSpace(block.Note))
            {
                // Notes longer than 100 characters are cut to their first 100 characters plus
                // "...".
                string note = block.Note.Length > 100 ? block.Note.Substring(0, 100) + "..." : block.Note;
                status += " | Note: " + note;
            }

            StatusText.Text = status;
        }

        private string GetNodeValueFromTable(string nodeName)
        {
            // Columns are tried in order: exact name, name with underscores for spaces,
            // case-insensitive match, then substring match, and the first hit wins. For the node
            // "Soil Quality", a column "Soil_Quality" matches in the second step, "soil quality"
            // in the third, and "Avg_Soil_Quality" in the fourth.
            if (tblData == null || tblData.Rows.Count == 0)
                return string.Empty;

            try
            {
                // Exact column name
                if (tblData.Columns.Contains(nodeName))
                    return CellText(tblData.Rows[0][nodeName]);

                // Spaces replaced by underscores
                string underscoredName = nodeName.Replace(" ", "_");
                if (tblData.Columns.Contains(underscoredName))
                    return CellText(tblData.Rows[0][underscoredName]);

                // Case-insensitive match
                foreach (DataColumn column in tblData.Columns)
                {
                    if (string.Equals(column.ColumnName, nodeName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(column.ColumnName, underscoredName, StringComparison.OrdinalIgnoreCase))
                    {
                        return CellText(tblData.Rows[0][column.ColumnName]);
                    }
                }

                // Partial match
                foreach (DataColumn column in tblData.Columns)
                {
                    if (column.ColumnName.Contains(nodeName, StringComparison.OrdinalIgnoreCase) ||
                        column.ColumnName.Contains(underscoredName, StringComparison.OrdinalIgnoreCase))
                    {
                        object value = tblData.Rows[0][column.ColumnName];
                        // A substring match names the column it came from, for example "0.8 (from
                        // Avg_Soil_Quality)", because it may not be the intended one.
                        return value == null || value == DBNull.Value ? string.Empty : $"{value} (from {column.ColumnName})";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any lookup error is traced and treated as no value, so a click never fails
                // because of the table.
                Trace.WriteLine("Error looking up node value: " + ex.Message);
            }

            return string.Empty;
        }

        private static string CellText(object value)
        {
            // Null and DBNull both become an empty string, which the caller treats as no value.
            return value == null || value == DBNull.Value ? string.Empty : value.ToString();
        }

        private void UpdateCanvasSize()
        {
            if (_currentDocument?.Levels?.LevelList == null || _currentDocument?.Blocks?.BlockList == null)
                return;

            int levelCount = _currentDocument.Levels.LevelList.Count;
            // The width includes spacing after the last column plus a right margin, so three
            // levels give 20 + 3 × 300 + 20 = 940.
            double width = LeftMargin + levelCount * (ColumnWidth + ColumnSpacing) + LeftMargin;

            // maxY is the bottom of the lowest node, or the bottom of the header area when there
            // are no blocks. A lowest node at y = 140 gives maxY = 170 and a height of 190.
            double maxY = _currentDocument.Blocks.BlockList.Count > 0
                ? _currentDocument.Blocks.BlockList.Max(b => b.RenderY + NodeHeight)
                : TopMargin + HeaderHeight;
            double height = maxY + TopMargin;

            // The canvas never shrinks below its MinWidth or MinHeight.
            HierarchyCanvas.Width = Math.Max(width, HierarchyCanvas.MinWidth);
            HierarchyCanvas.Height = Math.Max(height, HierarchyCanvas.MinHeight);
        }

        public void ClearSelection()
        {
            // The status text is reset only when something was selected. Otherwise the current
            // text is left as it is.
            if (_selectedBlock != null)
            {
                foreach (Rectangle rect in HierarchyCanvas.Children.OfType<Rectangle>().Where(r => r.Tag == _selectedBlock))
                {
                    rect.Fill = NodeBrush;
                }

                _selectedBlock = null;
                StatusText.Text = "Select a node to view details";
            }
        }

        /// <summary>
        /// Returns null when nothing is selected, including after any re-render.
        /// </summary>
        public HBlock GetSelectedBlock()
        {
            return _selectedBlock;
        }
    }
}
