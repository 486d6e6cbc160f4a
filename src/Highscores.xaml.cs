/*
 * Builds a highscores table from a list of entries. The table has a fixed header row in one grid
 * and a row for each entry in another, and both grids use the same column widths so the columns
 * line up. Each cell is a bordered background with text on top. Each cell fades in through its own
 * storyboard, started 12 ms after the previous cell's, so the table appears cell by cell in order.
 * Rows for the current user are drawn in yellow text. Update only passes the tick on to the
 * scroller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using SuperTowerDefense.Components;

namespace SuperTowerDefense
{
    public partial class Highscores : UserControl
    {
        private Brush _headerBackground;
        private SolidColorBrush _rowBackground;
        private SolidColorBrush _altRowBackground;
        private SolidColorBrush _headerForeground;
        private SolidColorBrush _RowForeground;
        private SolidColorBrush _selectedForeground;
        /// <summary>
        /// Counts the cells created since the last Build and sets each cell's fade-in start delay.
        /// </summary>
        private int _currentCell = 0;
        /// <summary>
        /// Holds every storyboard started since the last Build; Build clears it.
        /// </summary>
        private List<Storyboard> _storyboards = new List<Storyboard>();

        public bool Built { get; set; }

        public Highscores()
        {
            InitializeComponent();
            _headerBackground = Application.Current.Resources["BlackBar"] as Brush;
            _rowBackground = new SolidColorBrush(Color.FromArgb(255, 98, 128, 158));
            _altRowBackground = new SolidColorBrush(Color.FromArgb(255, 60, 90, 120));
            _headerForeground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            _RowForeground = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240));
            _selectedForeground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));

            // Becomes true only when Build finishes.
            Built = false;
        }

        public void Update()
        {
            scroller.Update();
        }

        public void Build(List<Highscore> scores)
        {
            // Both grids, their row and column definitions and the storyboard list are all cleared
            // first, so a second Build replaces the table instead of adding to it.
            Header.Children.Clear();
            Items.Children.Clear();
            Header.RowDefinitions.Clear();
            Header.ColumnDefinitions.Clear();
            Items.RowDefinitions.Clear();
            Items.ColumnDefinitions.Clear();
            _storyboards.Clear();
            _currentCell = 0;
            AddHeader();
            // Item columns are defined only when there are entries. Widths of 50, two star columns
            // and 80 match the header grid so the columns line up.
            if (scores.Count > 0)
            {
                Items.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
                Items.ColumnDefinitions.Add(new ColumnDefinition());
                Items.ColumnDefinitions.Add(new ColumnDefinition());
                Items.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            }
            for (int i = 0; i < scores.Count; i++)
            {
                // Rank is the 1-based list position. Backgrounds alternate, with rank 1 on
                // _rowBackground and rank 2 on _altRowBackground.
                AddRow(i + 1, scores[i], ((i & 1) == 0 ? _rowBackground : _altRowBackground));
            }
            Built = true;
        }

        public void AddHeader()
        {
            Header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
            Header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            Header.ColumnDefinitions.Add(new ColumnDefinition());
            Header.ColumnDefinitions.Add(new ColumnDefinition());
             Header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            
            // Thickness is left, top, right, bottom: every header cell gets a 1-pixel line along
            // its bottom, and columns 1 to 3 also get a left separator.
            CreateCell(true, 0, 0, _headerBackground, new Thickness(0, 0, 0, 1), "Rank", FontWeights.Bold, _headerForeground);
            CreateCell(true, 1, 0, _headerBackground, new Thickness(1, 0, 0, 1), "Name", FontWeights.Bold, _headerForeground);
            CreateCell(true, 2, 0, _headerBackground, new Thickness(1, 0, 0, 1), "Map", FontWeights.Bold, _headerForeground);
            CreateCell(true, 3, 0, _headerBackground, new Thickness(1, 0, 0, 1), "Score", FontWeights.Bold, _headerForeground);

        }

        public void AddRow(int rank, Highscore score, Brush background)
        {
            SolidColorBrush foreground = _RowForeground;
            // Exact string match against Common.Username; every row with that name is highlighted,
            // so duplicate names are all shown in yellow.
            if (score.Username == Common.Username)
            {
                foreground = _selectedForeground;
            }

            // Each entry row is 20 pixels tall, and the row just added has index Count - 1.
            Items.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            CreateCell(false, 0, Items.RowDefinitions.Count - 1, background, new Thickness(0, 0, 0, 0), rank.ToString(), FontWeights.Normal, foreground);
            CreateCell(false, 1, Items.RowDefinitions.Count - 1, background, new Thickness(1, 0, 0, 0), score.Username, FontWeights.Normal, foreground);
            CreateCell(false, 2, Items.RowDefinitions.Count - 1, background, new Thickness(1, 0, 0, 0), Common.GetLevelName( score.Level), FontWeights.Normal, foreground);
            // Scores are zero-padded to eight characters, so 1234 becomes 00001234; longer scores
            // are not cut.
            CreateCell(false, 3, Items.RowDefinitions.Count - 1, background, new Thickness(1, 0, 0, 0), score.Score.ToString().PadLeft(8, '0'), FontWeights.Normal, foreground);

        }

        public void CreateCell(bool header, int x, int y, Brush background, Thickness borderThickness, string content, FontWeight weight, Brush foreground)
        {
            TextBlock txt = new TextBlock
            {
                Text = content,
                TextAlignment = TextAlignment.Center,
                FontFamily = new FontFamily("Arial"),
                FontSize = 14,
                FontWeight = weight,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = foreground,
                Opacity = 0,
                Margin = new Thickness(4, 0, 4, 0)
            };
            // Only the name column is left-aligned; all other columns are centred.
            if (x == 1)
            {
                txt.TextAlignment = TextAlignment.Left;
            }
            Border border = new Border();
            border.Opacity = 0;
            border.BorderThickness = borderThickness;
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            border.Background = background;
            border.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            border.VerticalAlignment = VerticalAlignment.Stretch;
            // Border and text share one grid cell, and the border is added first so the text draws
            // over it.
            Grid.SetColumn(border, x);
            Grid.SetRow(border, y);
            Grid.SetColumn(txt, x);
            Grid.SetRow(txt, y);

            if (header)
            {
                Header.Children.Add(border);
                Header.Children.Add(txt);
            }
            else
            {
                Items.Children.Add(border);
                Items.Children.Add(txt);
            }


            // The border fades to 0.7 and the text to 1.0. Neither animation sets a duration, so
            // both use the platform default.
            DoubleAnimation animation1 = new DoubleAnimation { From = 0, To = 0.7 };
            Storyboard.SetTarget(animation1, border);
            Storyboard.SetTargetProperty(animation1, new PropertyPath("(UIElement.Opacity)"));

            DoubleAnimation animation2 = new DoubleAnimation { From = 0, To = 1.0 };
            Storyboard.SetTarget(animation2, txt);
            Storyboard.SetTargetProperty(animation2, new PropertyPath("(UIElement.Opacity)"));
            Storyboard sb = new Storyboard();
            sb.Children.Add(animation1);
            sb.Children.Add(animation2);
            // Example: the four header cells start at 0, 12, 24 and 36 ms, and the first entry row
            // starts at 48 ms. With 10 entries, the last of 44 cells starts at 516 ms.
            sb.BeginTime = TimeSpan.FromMilliseconds(_currentCell * 12);
            _storyboards.Add(sb);
            sb.Begin();
            _currentCell++;
        }
    }
}
