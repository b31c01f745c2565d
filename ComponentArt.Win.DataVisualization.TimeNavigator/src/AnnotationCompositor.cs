/*
 * Places formatted time labels as TextBlocks on a canvas. It tries each formatting schema for the
 * current time unit and keeps the first whose labels fit side by side without overlapping; the
 * last schema is drawn even if its labels overlap. Draw(nodes, start, end) stores its inputs so
 * that changes to the canvas, its size, the style, the long-format flag or the schemas can redraw
 * through the parameterless Draw. TextBlocks stay in the canvas children as a cache indexed by
 * label position, and leftover ones are collapsed or removed after each draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    internal class AnnotationCompositor
    {
        private TimeFormattingSchemaCollection schemas;
        /// <summary>
        /// Per time unit, the user schemas filtered to that unit; cleared whenever the schema
        /// collection is replaced or changes.
        /// </summary>
        private Dictionary<TimeUnit, IEnumerable<TimeFormattingSchema>> levelSchemas;
        /// <summary>
        /// Last arguments passed to Draw, replayed by the parameterless overload.
        /// </summary>
        private TimeNode[] timeNodes;
        private DateTime startTime;
        private DateTime endTime;
        private Canvas canvas;
        private Style annotationStyle;
        private bool useLongFormat;

        /// <summary>
        /// For the accepted schema, the left edge of the first placed item followed by the right
        /// edge of each placed item, in canvas pixels rounded to one decimal; JStexts holds the
        /// matching label texts, so a non-empty JSCoords has one more entry than JStexts.
        /// </summary>
        internal List<double> JSCoords;
        internal List<string> JStexts;


        public AnnotationCompositor()
        {
            levelSchemas = new Dictionary<TimeUnit, IEnumerable<TimeFormattingSchema>>();
        }

        public bool UseLongFormat
        {
            get { return useLongFormat; }
            set
            {
                // Redraws only on an actual change of value.
                if (!object.Equals(useLongFormat, value))
                {
                    useLongFormat = value;
                    Draw();
                }
            }
        }

        public Canvas Canvas
        {
            get { return canvas; }
            set
            {
                if (!object.Equals(canvas, value))
                {
                    // Detaches from the old canvas so its resizes no longer trigger redraws.
                    if (canvas != null)
                    {
                        canvas.SizeChanged -= Canvas_SizeChanged;
                    }
                    canvas = value;
                    if (canvas != null)
                    {
                        canvas.SizeChanged += Canvas_SizeChanged;
                    }
                    Draw();
                }
            }
        }

        public Style AnnotationStyle
        {
            get { return annotationStyle; }
            set
            {
                if (!object.Equals(annotationStyle, value))
                {
                    annotationStyle = value;
                    // Existing TextBlocks carry the old style, so they are dropped and
                    // GetOrCreateTextBlock recreates them with the new one.
                    ClearTextBlocks();
                    Draw();
                }
            }
        }

        public TimeFormattingSchemaCollection Schemas
        {
            get { return schemas; }
            set
            {
                if (!object.Equals(schemas, value))
                {
                    if (schemas != null)
                    {
                        schemas.CollectionChanged -= Schemas_CollectionChanged;
                    }
                    schemas = value;
                    if (schemas != null)
                    {
                        schemas.CollectionChanged += Schemas_CollectionChanged;
                    }
                    // Cached per-unit lists were built from the old collection.
                    levelSchemas.Clear();
                    Draw();
                }
            }
        }

        public void Clear()
        {
            ClearTextBlocks();
        }

        public void Draw(TimeNode[] timeNodes, DateTime startTime, DateTime endTime)
        {
            this.timeNodes = timeNodes;
            this.startTime = startTime;
            this.endTime = endTime;

            var canvas = Canvas;
            if (canvas == null)
            {
                return;
            }

            double canvasHeight = canvas.ActualHeight;
            double canvasWidth = canvas.ActualWidth;
            // Zero size, no nodes or a non-positive span clears all labels; this also keeps the
            // span used as a divisor below above zero.
            if ( canvasWidth == 0 || canvasHeight == 0 ||
                 timeNodes == null || timeNodes.Length == 0 ||
                 (endTime - startTime).Ticks <= 0)
            {
                ClearTextBlocks();
                return;
            }

            var visibleSchemas = GetSchemas();
            if (visibleSchemas == null || visibleSchemas.Count() == 0)
            {
                ClearTextBlocks();
                return;
            }

            // Counts down so the last schema enumerated can be recognized.
            int levels = visibleSchemas.Count();


            foreach (TimeFormattingSchema s in visibleSchemas) 
            {
                JSCoords = new List<double>();
                JStexts = new List<string>();
                // The last schema skips the overlap test, so some schema is always accepted.
                bool lastLabelsLevel = --levels == 0;


                var items = s.ComputeListItems(timeNodes);

                // Pixel x is days since startTime divided by total days, times width; for example,
                // with a 10-day span on 500 pixels, an item from day 2 to day 3 maps to 100..150.
                var itemsStartTime = items[0].Start;
                var totalTimeSpanInDays = (endTime - startTime).TotalDays;
                var itemsStartTimeInDays = (itemsStartTime - startTime).TotalDays;
                // Starts at the lowest value so the first label never collides.
                var lastItemRightMargin = double.MinValue;
                int activeTextBlockIndex = 0;
                bool collidesPreviousLabel = false;

                foreach (var item in items)
                {
                    // Partly visible items are kept and may extend past either canvas edge.
                    if (item.End <= startTime || item.Start >= endTime)
                    {
                        // among items computed we may get some items that are not visible
                        continue;
                    }

                    var itemLeft = (itemsStartTimeInDays + (item.Start - itemsStartTime).TotalDays) / totalTimeSpanInDays * canvasWidth;
                    var itemRight = (itemsStartTimeInDays + (item.End - itemsStartTime).TotalDays) / totalTimeSpanInDays * canvasWidth;

                    var textBlock = GetOrCreateTextBlock(activeTextBlockIndex);
                    // Kept transparent while the schema is tried, so a rejected layout never
                    // shows.
                    textBlock.Opacity = 0;
                    textBlock.Visibility = Visibility.Visible;
                    textBlock.Text = item.Formatted;
                    // Measuring against a large bound yields the label's natural size used for
                    // centering.
                    textBlock.Measure(new Size(1000, 1000));
                    var desiredSize = textBlock.DesiredSize;

                    // Centers the label's margin box in the item span; for item 100..150 and a
                    // 30-wide label with no margins, left is 100 + (50 - 30) / 2 = 110.
                    double left = itemLeft + (itemRight - itemLeft - (desiredSize.Width + textBlock.Margin.Left + textBlock.Margin.Right)) * 0.5;
                    
                    // see if the space is enough for current size.
                    if (lastItemRightMargin > left && !lastLabelsLevel)
                    {
                        // The schema is abandoned and the next one is tried, reusing the same
                        // TextBlocks from index 0.
                        collidesPreviousLabel = true;
                        break;
                    }

                    // left is the outer margin edge, so the left margin is added back for the
                    // block's own position.
                    textBlock.SetValue(Canvas.LeftProperty, left + textBlock.Margin.Left);
                    textBlock.SetValue(Canvas.TopProperty, (canvasHeight - (desiredSize.Height + textBlock.Margin.Top + textBlock.Margin.Bottom)) * 0.5);
                    
                    if (JSCoords.Count == 0) // add left
                        JSCoords.Add(System.Math.Round(itemLeft, 1));
                    
                    JSCoords.Add(System.Math.Round(itemRight, 1));
                    JStexts.Add(item.Formatted);

                    // Right edge including margins, compared with the next label's left edge.
                    lastItemRightMargin = left + desiredSize.Width + textBlock.Margin.Left + textBlock.Margin.Right;

                    ++activeTextBlockIndex;
                }

                if (!collidesPreviousLabel)
                {
                    // Hides or removes blocks left over from earlier draws, makes the placed
                    // labels visible and stops trying schemas.
                    TrimTextBlocks(activeTextBlockIndex); 

                    foreach (System.Windows.Controls.TextBlock block in canvas.Children)
                        block.Opacity = 1; 

                    break;
                }
            }
        }

        private void Draw()
        {
            Draw(timeNodes, startTime, endTime);
        }

        /// <summary>
        /// Grows the children up to index with TextBlocks in the current style; existing blocks are
        /// returned with whatever state earlier draws left on them.
        /// </summary>
        private TextBlock GetOrCreateTextBlock(int index)
        {
            var canvas = Canvas;

            if (canvas != null)
            {
                // Add children to cache
                while (canvas.Children.Count <= index)
                {
                    canvas.Children.Add(new TextBlock()
                    {
                        Style = AnnotationStyle
                    });
                }

                return canvas.Children[index] as TextBlock;
            }

            return null;
        }

        private void ClearTextBlocks()
        {
            var canvas = Canvas;

            if (canvas != null)
            {
                canvas.Children.Clear();
            }
        }

        /// <summary>
        /// Children past the next power of two at or above index are removed, the rest past index
        /// are collapsed for reuse; with index 5 and 12 children, limit is 8, so 8 to 11 are
        /// removed and 5 to 7 collapsed. With index 0 the logarithm is negative infinity, limit
        /// becomes 0 and all children are removed.
        /// </summary>
        private void TrimTextBlocks(int index)
        {
            var canvas = Canvas;

            if (canvas != null)
            {
                var children = canvas.Children;
                int i = children.Count;
                int limit = (int)Math.Pow(2, Math.Ceiling(Math.Log(index, 2)));
                while (i-- > index)
                {
                    if (i >= limit)
                    {
                        children.RemoveAt(i);
                    }
                    else
                    {
                        children[i].Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// The time unit and context come from the first node only; user schemas take precedence,
        /// otherwise the choice is left to TimeNodeFormatter.GetSchemas with the long-format flag.
        /// </summary>
        private IEnumerable<TimeFormattingSchema> GetSchemas()
        {
            if (timeNodes == null || timeNodes.Length == 0)
            {
                return null;
            }
            var timeNode = timeNodes[0];
            var timeUnit = timeNode.TimeUnit;
            var context = timeNode.TimeContext;

            if (schemas != null)
            {
                // Use user defined schemas
                if (!levelSchemas.ContainsKey(timeUnit))
                {
                    // Materialized once per unit; Schemas_CollectionChanged clears the cache so
                    // edits are picked up.
                    levelSchemas.Add(timeUnit, schemas.Where(o => o.TimeUnit == timeUnit).ToList());
                }
                return levelSchemas[timeUnit];
            }

            // Automatic schemas
            return TimeNodeFormatter.GetSchemas(context, timeUnit, UseLongFormat);
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Draw();
        }

        /// <summary>
        /// Drops cached filtered lists before redrawing with the edited collection.
        /// </summary>
        private void Schemas_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            levelSchemas.Clear();
            Draw();
        }
    }
}
