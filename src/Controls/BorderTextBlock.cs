/*
 * Draws the inherited Text as outlined glyphs. On each render it builds the text's outline
 * geometry from the control's font settings, sizes the control to the measured text, and paints
 * the outline with a white fill and a thin black pen over the base TextBox rendering. A separate
 * BorderText dependency property does not take part in drawing; any change to it raises the
 * bubbling BorderTextChanged routed event carrying the old and new strings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace VODRecorder2.Controls
{

    /// <summary>
    /// 描边文本
    /// </summary>
    class BorderTextBlock : TextBox
    {
        #region 静态构造函数
        /// <summary>
        /// 静态构造函数
        /// </summary>
        static BorderTextBlock()
        {
            // Overriding the default style key makes WPF look up a theme style keyed by this type
            // instead of the TextBox style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BorderTextBlock), new FrameworkPropertyMetadata(typeof(BorderTextBlock)));
        }

        #endregion

        #region 私有函数
        /// <summary>
        /// 获取文字对应的轮廓图形
        /// </summary>
        /// <param name="str">文字</param>
        /// <returns>轮廓图形</returns>
        private Geometry GetTextGeometry(string str)
        {
            // The culture and left-to-right flow are fixed here. The brush plays no part in the
            // result, since only the geometry is used.
            FormattedText formattedText = new FormattedText(str, CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Brushes.Black);
            // The control takes the measured text size, so its layout box matches the outline
            // drawn at the origin.
            this.Width =formattedText.Width;
            this.Height=formattedText.Height;
            return formattedText.BuildGeometry(new Point(0, 0));
        }



        #endregion

        #region 重写
        /// <summary>
        /// 重写触发图形渲染
        /// </summary>
        /// <param name="drawingContext">图形内容</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // The base content is drawn first, so the outline lands on top of it.
            base.OnRender(drawingContext);
            // The outline comes from Text, not from BorderText.
            Geometry txtGeometry = GetTextGeometry(this.Text);
            drawingContext.DrawGeometry(Brushes.White, new Pen(Brushes.Black, 0.5), txtGeometry);
        }
        #endregion

        #region 附加属性

        /// <summary>
        /// 文本
        /// </summary>
        public static DependencyProperty BorderTextProperty = DependencyProperty.Register(
            "BorderText", typeof(string), typeof(BorderTextBlock), new PropertyMetadata("", OnBorderTextInvalidated));

        #endregion

        #region 依赖属性事件

        /// <summary>
        /// 文本依赖属性委托事件,当数据发生改变的时候触发
        /// </summary>
        /// <param name="d">DependencyObject</param>
        /// <param name="e">DependencyPropertyChangedEventArgs</param>
        private static void OnBorderTextInvalidated(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BorderTextBlock)d).OnBorderTextChanged((string)e.OldValue, (string)e.NewValue);
        }

        #endregion

        #region 依赖属性触发路由事件

        /// <summary>
        /// 路由事件
        /// </summary>
        public static readonly RoutedEvent BorderTextChangedEvent = EventManager.RegisterRoutedEvent("BorderTextChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<string>), typeof(BorderTextBlock));

        /// <summary>
        /// 触发路由事件
        /// </summary>
        public event RoutedPropertyChangedEventHandler<string> BorderTextChanged
        {
            // Handlers live in the element's routed-event store, so they are reached through
            // bubbling from this element upward.
            add { AddHandler(BorderTextChangedEvent, value); }
            remove { RemoveHandler(BorderTextChangedEvent, value); }
        }

        /// <summary>
        /// 触发路由事件的方法
        /// </summary>
        /// <param name="oldValue">旧值</param>
        /// <param name="newValue">新值</param>
        protected virtual void OnBorderTextChanged(string oldValue, string newValue)
        {
            RoutedPropertyChangedEventArgs<string> args = new RoutedPropertyChangedEventArgs<string>(oldValue, newValue);
            // RaiseEvent needs RoutedEvent set on the args beforehand, so this assignment must
            // come first.
            args.RoutedEvent = BorderTextChangedEvent;
            RaiseEvent(args); //自行触发该路由事件
        }

        #endregion

        #region CLR封包 依赖属性

        /// <summary>
        /// 文字图形内容
        /// </summary>
        public string BorderText
        {
            get { return (string)GetValue(BorderTextProperty); }
            set { SetValue(BorderTextProperty, value); }
        }

        #endregion

    }
}
