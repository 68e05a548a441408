/*
 * CollectionContainer that exposes one Content value as a collection of zero or one item, for
 * example inside a CompositeCollection. Its Collection property is coerced to always be an
 * internal ObservableCollection, which is kept in step as Content changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;

namespace RENRIVAN.WPFElements
{
    public class SingleElementContainer : CollectionContainer
    {
        #region Fields

        /// <summary>
        /// Sentinel meaning "no item", separate from null, so a null Content still shows as one
        /// null entry.
        /// </summary>
        public static readonly object EmptyContent = new object();

        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(object), typeof(SingleElementContainer),
                new FrameworkPropertyMetadata(EmptyContent, HandleContentChanged));

        private ObservableCollection<object> _content;

        #endregion Fields

        #region Static Methods

        static SingleElementContainer()
        {
            // Whatever is assigned to Collection, the coercion substitutes the internal
            // collection.
            CollectionProperty.OverrideMetadata(typeof(SingleElementContainer),
                new FrameworkPropertyMetadata
                {
                    CoerceValueCallback = CoerceCollection
                });
        }

        private static object CoerceCollection(DependencyObject d, object baseValue)
        {
            var container = (SingleElementContainer)d;
            return container._content;
        }

        private static void HandleContentChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var collection = ((SingleElementContainer)d)._content;

            // Empty to X adds X, X to Empty removes the single item, and X to Y replaces index 0.
            if (e.OldValue == EmptyContent && e.NewValue != EmptyContent) {
                collection.Add(e.NewValue);
            } else if (e.OldValue != EmptyContent && e.NewValue == EmptyContent) {
                collection.RemoveAt(0);
            } else {
                collection[0] = e.NewValue;
            }
        }

        #endregion Static Methods

        #region Constructor

        public SingleElementContainer()
        {
            _content = new ObservableCollection<object>();
            // Runs after _content exists, so the coerce callback points Collection at the internal
            // collection from the start.
            CoerceValue(CollectionProperty);
        }

        #endregion Constructor

        #region Properties

        public object Content
        {
            get => GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        #endregion Properties
    }
}
