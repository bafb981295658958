// Stand-in for MenuLib's popup page and scroll view: pages built in code that open, stack and close, with a simple top-down list.
using System.Collections.Generic;
using MenuLib.Structs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MenuLib.MonoBehaviors
{
    public sealed class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide { Left = 0, Right = 1 }

        public delegate RectTransform ScrollViewBuilderDelegate(Transform scrollView);

        public delegate bool ShouldCloseMenuDelegate();

        // Open pages, bottom first.
        internal static readonly List<REPOPopupPage> Opened = new List<REPOPopupPage>();

        public RectTransform rectTransform;
        public RectTransform maskRectTransform;
        public RectTransform scrollBarRectTransform;
        public TextMeshProUGUI headerTMP;
        public MenuScrollBox menuScrollBox;
        public REPOScrollView scrollView;
        public ShouldCloseMenuDelegate onEscapePressed;
        private RawImage pageDimmerRawImage;
        internal MenuPage menuPage;
        internal bool addedOnTop, cached;
        internal float spacing, maskHeight;
        private Padding m_MaskPadding;

        public float pageDimmerOpacity
        {
            get => pageDimmerRawImage.color.a;
            set { var c = pageDimmerRawImage.color; pageDimmerRawImage.color = new Color(c.r, c.g, c.b, value); }
        }

        // The padding moves the mask's top edge down; the list then starts below it.
        public Padding maskPadding
        {
            get => m_MaskPadding;
            set
            {
                m_MaskPadding = value;
                // Only the top of the padding changes the mask here; MenuLib applies all four
                // sides of the padding to the mask.
                maskRectTransform.sizeDelta = new Vector2(maskRectTransform.sizeDelta.x, Mathf.Max(0f, maskHeight - value.top));
                scrollView.UpdateElements();
            }
        }

        // A closed page: the page rect (pivot bottom-left), a header, a mask holding the scroll
        // list, a scroll bar and a dimmer, registered with the game's menu page beside it.
        internal static REPOPopupPage Make(string header, PresetSide side, bool dimmer, bool cache, float spacing)
        {
            float width = side == PresetSide.Left ? 260f : 460f, height = 310f;
            var rect = Rect(null, "Menu Page " + header, new Vector2(side == PresetSide.Left ? -420f : -150f, -155f), new Vector2(width, height));
            rect.gameObject.SetActive(false);
            var page = rect.gameObject.AddComponent<REPOPopupPage>();
            page.rectTransform = rect;
            page.cached = cache;
            page.spacing = spacing;
            page.maskHeight = height - 80f;

            var dim = Rect(rect, "Page Dimmer", Vector2.zero, Vector2.zero);
            dim.anchorMax = Vector2.one;
            page.pageDimmerRawImage = dim.gameObject.AddComponent<RawImage>();
            page.pageDimmerRawImage.color = new Color(0f, 0f, 0f, 0.5f);
            dim.gameObject.SetActive(dimmer);

            page.headerTMP = REPOElement.Label(Rect(rect, "Header", new Vector2(10f, height - 36f), new Vector2(width - 20f, 30f)), "Header Text", header, 30f);
            page.maskRectTransform = Rect(rect, "Mask", new Vector2(10f, 40f), new Vector2(width - 30f, page.maskHeight));
            var scroller = Rect(page.maskRectTransform, "Scroller", Vector2.zero, new Vector2(width - 30f, 0f));
            scroller.anchorMin = scroller.anchorMax = scroller.pivot = Vector2.up;
            scroller.anchoredPosition = Vector2.zero;
            page.scrollBarRectTransform = Rect(rect, "Scroll Bar", new Vector2(width - 18f, 40f), new Vector2(8f, page.maskHeight));
            var track = Rect(page.scrollBarRectTransform, "Scroll Bar Background", Vector2.zero, Vector2.zero);
            track.anchorMax = Vector2.one;
            var handle = Rect(track, "Scroll Handle", new Vector2(4f, page.maskHeight / 2f), new Vector2(8f, page.maskHeight));
            handle.pivot = new Vector2(0.5f, 0.5f);
            handle.localPosition = new Vector3(4f, page.maskHeight / 2f, 0f);

            page.scrollView = scroller.gameObject.AddComponent<REPOScrollView>();
            page.scrollView.page = page;
            page.scrollView.scroller = scroller;
            page.scrollView.handle = handle;
            page.scrollView.track = track;

            page.menuPage = rect.gameObject.AddComponent<MenuPage>();
            page.menuPage.menuHeader = page.headerTMP;
            page.menuScrollBox = page.maskRectTransform.gameObject.AddComponent<MenuScrollBox>();
            page.menuScrollBox.parentPage = page.menuPage;
            page.menuScrollBox.scroller = scroller;
            page.menuScrollBox.scrollHandle = handle;
            page.menuScrollBox.scrollBarBackground = track;
            page.menuScrollBox.scrollBar = page.scrollBarRectTransform.gameObject;
            MenuAPI.customMenuPages[page.menuPage] = page;
            return page;
        }

        // A rect with bottom-left anchors and pivot at position in its parent.
        private static RectTransform Rect(Transform parent, string name, Vector2 position, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }

        public void AddElement(MenuAPI.BuilderDelegate builderDelegate) => builderDelegate(transform);

        public void AddElementToScrollView(ScrollViewBuilderDelegate scrollViewBuilderDelegate, float topPadding = 0f, float bottomPadding = 0f)
        {
            var element = scrollViewBuilderDelegate(scrollView.scroller);
            if (element == null) return;
            if (element.parent != scrollView.scroller) element.SetParent(scrollView.scroller, false);
            scrollView.entries.Add((element, topPadding, bottomPadding));
            scrollView.UpdateElements();
        }

        // A page opened on top joins the open pages; any other page replaces them.
        public void OpenPage(bool openOnTop)
        {
            if (!openOnTop)
                foreach (var open in Opened.ToArray())
                    if (open != this) open.ClosePage(false);
            Opened.Remove(this);
            Opened.Add(this);
            addedOnTop = openOnTop;
            gameObject.SetActive(true);
            scrollView.UpdateElements();
        }

        // Pages not kept in the cache are destroyed once closed.
        public void ClosePage(bool closePagesAddedOnTop)
        {
            int at = Opened.IndexOf(this);
            if (closePagesAddedOnTop && at >= 0)
                foreach (var above in Opened.GetRange(at + 1, Opened.Count - at - 1))
                    if (above.addedOnTop) above.ClosePage(false);
            Opened.Remove(this);
            foreach (var input in GetComponentsInChildren<REPOInputStringSystem>(true)) input.isFocused = false;
            gameObject.SetActive(false);
            if (!cached) Destroy(gameObject);
        }

        // Escape reaches the top page only; it closes unless the page's handler says otherwise.
        private void Update()
        {
            if (Opened.Count == 0 || Opened[Opened.Count - 1] != this || !Input.GetKeyDown(KeyCode.Escape)) return;
            if (onEscapePressed == null || onEscapePressed()) ClosePage(false);
        }

        private void OnDestroy()
        {
            Opened.Remove(this);
            MenuAPI.customMenuPages.Remove(menuPage);
        }
    }

    public sealed class REPOScrollView : MonoBehaviour
    {
        /// <summary>
        /// scrollSpeed is never read in this stub, whereas in MenuLib a set value overrides the
        /// scroll box's scrolling speed.
        /// </summary>
        public float? scrollSpeed;
        internal REPOPopupPage page;
        internal RectTransform scroller, handle, track;
        internal readonly List<(RectTransform element, float top, float bottom)> entries = new List<(RectTransform, float, float)>();
        private float m_Position, m_ContentHeight;

        // Stacks the active list elements from the mask's top down, each after its top padding
        // and followed by its bottom padding and the page spacing.
        public void UpdateElements()
        {
            float y = 0f;
            entries.RemoveAll(entry => entry.element == null);
            foreach (var (element, top, bottom) in entries)
            {
                if (!element.gameObject.activeSelf) continue;
                y += top;
                float height = element.rect.height;
                element.localPosition = new Vector3(element.localPosition.x, -y - (1f - element.pivot.y) * height, element.localPosition.z);
                y += height + bottom + page.spacing;
            }
            m_ContentHeight = y;
            SetScrollPosition(m_Position);
        }

        // 0 shows the top of the list, 1 its end; the handle moves down the track the same way.
        public void SetScrollPosition(float normalizedPosition)
        {
            m_Position = Mathf.Clamp01(normalizedPosition);
            float visible = page.maskRectTransform.rect.height;
            scroller.anchoredPosition = new Vector2(0f, m_Position * Mathf.Max(0f, m_ContentHeight - visible));
            float length = track.rect.height;
            float size = m_ContentHeight > visible ? length * visible / m_ContentHeight : length;
            handle.sizeDelta = new Vector2(handle.sizeDelta.x, size);
            handle.localPosition = new Vector3(handle.localPosition.x, Mathf.Clamp((1f - m_Position) * length, size / 2f, length - size / 2f), 0f);
        }
    }
}
