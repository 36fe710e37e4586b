/*
 * Builds cell content for three text columns of the recorder view: each factory returns a new
 * TextBlock whose text follows the Text property of its current data context.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;

namespace TalvaTor.Studio.Views;

public partial class RecorderView : UserControl
{
    private static partial class TextCellTemplates
    {
        /// <summary>
        /// The [!TextProperty] indexer attaches the Binding instead of assigning a value, so the
        /// block updates when the source Text changes.
        /// </summary>
        public static object BuildFirstText(IServiceProvider? services) =>
            new TextBlock { [!TextBlock.TextProperty] = new Binding("Text") };

        /// <summary>
        /// Each call creates a fresh TextBlock, so no cell shares a control instance.
        /// </summary>
        public static object BuildSecondText(IServiceProvider? services) =>
            new TextBlock { [!TextBlock.TextProperty] = new Binding("Text") };

        public static object BuildThirdText(IServiceProvider? services) =>
            new TextBlock { [!TextBlock.TextProperty] = new Binding("Text") };
    }
}
