/*
 * Defines the contract for a kneeboard panel control. It raises events for page, view, cursor,
 * stroke and raw-point changes. It is activated under a kneeboard id and exposes scale, translate
 * and offset values for mapping content. It dispatches button functions, saves into a JSON config,
 * and can hand its pages to another control through DetachPages and AttachPages.
 */
using System;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using Windows.Data.Json;
using WintabDN;

namespace VRKneeboardLib
{
    public interface IKneeboardControl : IDisposable
    {
        event PageAddedHandler PageAdded;
        event PageDeletedHandler PageDeleted;
        event PageChangedHandler PageChanged;
        event ViewChangedHandler ViewChanged;
        event CursorMovedHandler CursorMoved;
        event StrokesChangedHandler ContentChanged;
        event RawPointsChangedHandler RawPointsChanged;

        Guid PanelGuid { get; }

        int KneeboardId { get; set; }

        void Activate(int kbid);
        void Deactivate();

        ScaleTransform GetContentScaleTransform();
        TranslateTransform GetContentTranslateTransform();

        void SetContents(int page, object contents);
        void ProcessFunction(ButtonFunction fun, bool on);
        void Save(JsonObject config, string dir, bool strokes);

        FrameworkElement ContentElement { get; }

        Point GetContentOffset();

        void HideContent();
        void ShowContent();

        /// <summary>
        /// The pages travel as plain object arrays, so the receiving control's AttachPages must
        /// accept what another control's DetachPages returned.
        /// </summary>
        object[] DetachPages();
        void AttachPages(object[] pages);
    }
}
