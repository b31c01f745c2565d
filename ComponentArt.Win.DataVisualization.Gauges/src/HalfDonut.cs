/*
 * Radial gauge control whose template resources switch with RingType, which defaults to HalfRing.
 * When RingType changes, or after a theme update, SetStyle copies the matching ring-type
 * dictionary from the control's own Resources into a fresh merged dictionary and calls
 * ApplyTemplate. OnApplyTemplate runs the base template work, passes both pointer animation
 * properties to BindChildren for RadialPointer children, then calls VerifyLicense and UpdateVisual
 * in that order.
 */
using System;
using System.Collections;
using System.Windows;
using System.Collections.Specialized;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class HalfDonut : RadialGaugeBase
    {
        /// <summary>
        /// Backing store for RingType, registered in the static constructor with HalfRing as the
        /// default and OnRingTypeChanged as the change callback.
        /// </summary>
        public static readonly DependencyProperty RingTypeProperty;

        private Size lastInternalElementSize;

        static HalfDonut()
        {
            RingTypeProperty = DependencyProperty.Register("RingType", typeof(HalfDonutRingType), typeof(HalfDonut), new PropertyMetadata(HalfDonutRingType.HalfRing, OnRingTypeChanged));
            // Makes WPF look up the default style keyed by this class rather than the base
            // gauge's, so the theme supplies this control's own template.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(HalfDonut), new FrameworkPropertyMetadata(typeof(HalfDonut)));
        }

        public HalfDonut()
            : base()
        {
        }

        public HalfDonutRingType RingType
        {
            get
            {
                return (HalfDonutRingType)GetValue(RingTypeProperty);
            }

            set
            {
                SetValue(RingTypeProperty, value);
            }
        }

        private static void OnRingTypeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            HalfDonut halfDonut = (HalfDonut)o;
            halfDonut.OnRingTypeChanged((HalfDonutRingType)e.OldValue, (HalfDonutRingType)e.NewValue);
        }

        private void OnRingTypeChanged(HalfDonutRingType oldValue, HalfDonutRingType newValue)
        {
            // SetStyle runs only when the ring type really differs, so an unchanged value merges
            // no extra dictionary.
            if (oldValue != newValue)
            {
                SetStyle(newValue);
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            BindChildren(typeof(RadialPointer), Pointer.EnableAnimationProperty, "EnableAnimation", false);
            BindChildren(typeof(RadialPointer), Pointer.EnableAnimationOnLoadProperty, "EnableAnimationOnLoad", false);

            Licensing.VerifyLicense(this);
            UpdateVisual();
        }

        public override void OnThemeUpdated()
        {
            // The base theme work runs first, so the ring-type dictionary is merged after it and
            // its entries win over earlier ones.
            base.OnThemeUpdated();

            SetStyle(RingType);
        }

        protected override double GetDefaultStepSize(double minimum, double maximum)
        {
            RadialScale scale = Scale;
            if (scale != null)
            {
                foreach (IEnumerable access in new IEnumerable[0])
                {
                    foreach (FrameworkElement child in access)
                    {
                        double result = scale.GetStepSize(child, minimum, maximum, 1.0);
                        if (result != 0)
                        {
                            return result;
                        }
                    }
                }
            }
            return base.GetDefaultStepSize(minimum, maximum);
        }

        private ResourceDictionary mergedRingTypeDictionary;

        private void SetStyle(HalfDonutRingType type)
        {
            // The key is a fixed prefix plus the enum member name, so FullRing gives a key ending
            // in FullRing; renaming a member changes the key looked up.
            string s = "ComponentArt_HalfDonut_" + type.ToString();
            if (Resources.Contains(s))
            {
                ResourceDictionary resDict;

                // A missing key, or an entry that is not a ResourceDictionary, leaves Resources
                // unchanged.
                if ((resDict = Resources[s] as ResourceDictionary) != null)
                {
                    ResourceDictionary resDictToAdd = new ResourceDictionary();
                    foreach (object item in resDict.Keys)
                    {
                        resDictToAdd.Add(item, resDict[item]);
                    }

                    // This dictionary replaces the one merged by the previous ring-type switch.
                    if (mergedRingTypeDictionary != null)
                    {
                        Resources.MergedDictionaries.Remove(mergedRingTypeDictionary);
                    }
                    Resources.MergedDictionaries.Add(resDictToAdd);
                    mergedRingTypeDictionary = resDictToAdd;

                    ApplyTemplate();
                }
            }
        }

        private void FrameworkElement_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                ((FrameworkElement)e.OldItems[0]).SizeChanged -= FrameworkElement_SizeChanged;
            }
            if (e.NewItems != null)
            {
                ((FrameworkElement)e.NewItems[0]).SizeChanged += FrameworkElement_SizeChanged;
            }
        }

        private void FrameworkElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Size newSize = e.NewSize;
            if (newSize != lastInternalElementSize)
            {
                // Storing the size means a repeated report of the same size skips
                // RebuildActualsAndColorStops.
                lastInternalElementSize = newSize;
                RebuildActualsAndColorStops();
            }
        }
    }
}
