/*
 * Builds a full-screen marker editor for the cartography table out of copies of the game's own
 * interface: the chest panel background, recipe list rows, the take-all button, the recipe
 * scrollbar, the map's name box and the map pin's cross-out mark. Show builds everything once,
 * then fills the list from MarkerSession.VisibleRows, and Hide destroys the rows and switches the
 * canvas off. All state is static, and the RowView list mirrors the visible rows in order.
 * Detail-panel edits write straight into the selected MarkerRow and repaint through
 * RefreshSelected. Search, sort, duplicates, save and undo go through RebuildList, which recreates
 * every row.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Minimap;

namespace CartographyAdmin
{
  /// <summary>
  /// A full-screen marker manager built from the game's own chest window: the same panel, the
  /// same row blocks from its recipe list, the same title and close button. It is drawn over
  /// everything, so the list, the detail panel and the buttons are all there.
  /// </summary>
  internal static class ValheimMarkerPanel
  {
    /// <summary>
    /// Layout in canvas units inside a 1240 by 780 panel. Place measures x to the right and y
    /// downward from the parent's top-left corner.
    /// </summary>
    private const float PanelWidth = 1240f;
    private const float PanelHeight = 780f;
    private const float Margin = 30f;
    /// <summary>
    /// The header strip sits between the search row, which ends at 88 + 36 = 124, and the list,
    /// which starts at 164 (128 + 30 = 158 leaves a small gap).
    /// </summary>
    private const float HeaderTop = 128f;
    private const float HeaderHeight = 30f;
    private const float ListTop = 164f;
    private const float ListWidth = 560f;
    private const float ListHeight = 486f;
    /// <summary>
    /// The list and its scrollbar end at 30 + 560 + 6 + 20 = 616, so the detail column starts 24
    /// units to the right of them.
    /// </summary>
    private const float DetailLeft = 640f;
    private const float DetailWidth = 570f;
    private const float ScrollbarWidth = 20f;
    /// <summary>
    /// KeepNameOnOneLine reserves 126 units on the right of a row: this width of 110, the label's
    /// 10-unit inset and a 6-unit gap.
    /// </summary>
    private const float RowDistanceWidth = 110f;

    /// <summary>
    /// Null until Build succeeds, and null again after a failed Show. Its activeSelf is what
    /// IsTyping and HandleWheel treat as the window being open.
    /// </summary>
    private static GameObject _canvas;
    private static RectTransform _panel;
    /// <summary>
    /// The chest title's font. MakeText puts it on every text it creates.
    /// </summary>
    private static TMP_FontAsset _font;
    private static TMP_FontAsset _bodyFont;
    /// <summary>
    /// Replaced in Build by the chest title's colour. Only text made by MakeText alone keeps it,
    /// because MakeBodyText switches to BodyColor.
    /// </summary>
    private static Color _textColor = Color.white;
    private static readonly Color BodyColor = Color.white;
    private static readonly Color LabelColor = new Color(1f, 0.647f, 0f);
    /// <summary>
    /// Row height and wheel step. Build takes it from the recipe list spacing, or uses 30 when that
    /// spacing is zero or negative.
    /// </summary>
    private static float _rowHeight = 30f;
    private static TMP_Text _summary;
    private static TMP_Text _status;
    private static TMP_Text _hint;
    private static TMP_Text _typeNote;
    private static TMP_Text _owner;
    private static TMP_Text _position;
    private static TMP_Text _distance;
    private static TMP_Text _duplicatesStatus;
    private static TMP_InputField _search;
    private static TMP_InputField _nameField;
    private static TMP_Text _nameHeader;
    private static TMP_Text _distanceHeader;
    private static RectTransform _listContent;
    private static ScrollRect _scroll;
    private static Button _duplicates;
    private static Button _crossOut;
    private static Button _delete;
    private static Button _reset;
    private static Button _save;
    private static Button _undoAll;
    private static Image _detailIcon;
    private static GameObject _detailCrossOut;
    private static GameObject _detailRoot;
    /// <summary>
    /// The row shown in the detail panel, matched by reference against row views. Show, Hide, Save
    /// and Undo all clear it, and RebuildList clears it when the row is no longer visible.
    /// </summary>
    private static MarkerRow _selected;
    /// <summary>
    /// Set around code that writes an input's text, so the onValueChanged listeners don't treat it
    /// as the user's typing.
    /// </summary>
    private static bool _suppressEvents;
    /// <summary>
    /// Icon type and the inner image of its choice button, in PlayerIcons order. RefreshDetail uses
    /// each image's parent to show or hide the whole button.
    /// </summary>
    private static readonly List<KeyValuePair<PinType, Image>> IconButtons = new List<KeyValuePair<PinType, Image>>();
    /// <summary>
    /// One view per row currently instantiated, in VisibleRows order. Its count is the "shown"
    /// number in the summary.
    /// </summary>
    private static readonly List<RowView> RowViews = new List<RowView>();
    /// <summary>
    /// The table of the previous Show, used to decide whether the scroll position may be kept.
    /// </summary>
    private static MapTable _lastTable;

    /// <summary>
    /// The parts of one cloned row. Icon, Name, Selected and CrossOut stay null when the clone
    /// lacks the matching child, and RefreshRow checks each one.
    /// </summary>
    private class RowView
    {
      public MarkerRow Row;
      public GameObject Root;
      public Image Icon;
      public TMP_Text Name;
      public TMP_Text Distance;
      public GameObject Selected;
      public GameObject CrossOut;
    }

    /// <summary>
    /// True while typing into one of this window's boxes, so the game's own key bindings
    /// (building hotkeys and such) don't fire.
    /// </summary>
    internal static bool IsTyping
    {
      get
      {
        // Returns false when the window isn't built, is hidden, or there is no event system.
        // Otherwise it is true only while the selected object carries a focused TMP_InputField.
        if (_canvas == null || !_canvas.activeSelf || EventSystem.current == null)
          return false;
        GameObject selected = EventSystem.current.currentSelectedGameObject;
        TMP_InputField field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
        return field != null && field.isFocused;
      }
    }

    /// <summary>
    /// Builds the window on first use, then shows it with the current table's markers. Returns
    /// false when the window couldn't be built.
    /// </summary>
    internal static bool Show()
    {
      try
      {
        // Built only once; later calls reuse the same canvas and widgets.
        if (_canvas == null)
          Build();
        _selected = null;
        // Clearing the search box would otherwise fire its listener, which sets
        // MarkerSession.Filter and rebuilds the list before the canvas is even shown.
        _suppressEvents = true;
        _search.text = "";
        _suppressEvents = false;
        // The duplicates button and its status label exist in every build, but they are shown only
        // while the option is on.
        _duplicates.gameObject.SetActive(CartographyAdminPlugin.DuplicatesView.Value);
        _duplicatesStatus.gameObject.SetActive(CartographyAdminPlugin.DuplicatesView.Value);
        RefreshDuplicatesControls();
        _canvas.SetActive(true);
        // The scroll position is kept only when reopening the same table and the option asks
        // for it; otherwise the list starts at the top.
        bool sameMap = MarkerSession.Table != null && MarkerSession.Table == _lastTable;
        _lastTable = MarkerSession.Table;
        // Keeps the scroll only when both hold. For example, reopening the same table with
        // KeepScrollPosition off still starts at the top.
        RebuildList(sameMap && CartographyAdminPlugin.KeepScrollPosition.Value);
        return true;
      }
      catch (Exception ex)
      {
        // Any exception from Build or the first refresh ends here. The half-built canvas is
        // destroyed and _canvas is set to null, so the next Show rebuilds from scratch.
        CartographyAdminPlugin.Log.LogError("Couldn't build the Valheim-styled marker manager, " + $"using the simple window instead: {ex}");
        if (_canvas != null)
          UnityEngine.Object.Destroy(_canvas);
        _canvas = null;
        return false;
      }
    }

    internal static void Hide()
    {
      // Cleared even when the window was never built, so a stale selection can't survive into the
      // next Show.
      _selected = null;
      if (_canvas == null)
        return;
      // Dropping the focused input makes IsTyping false, so the game's key bindings work again.
      if (EventSystem.current != null)
        EventSystem.current.SetSelectedGameObject(null);
      // The row clones are destroyed here and made again from the session on the next Show.
      ClearRows();
      _canvas.SetActive(false);
    }

    private static void Build()
    {
      // Throws when a template is missing. Show catches the exception and reports failure.
      InventoryGui inventory = InventoryGui.instance;
      Minimap map = Minimap.instance;
      if (inventory == null || map == null)
        throw new InvalidOperationException("The inventory or map UI isn't loaded yet.");
      TMP_InputField inputTemplate = map.m_nameInput;
      Button buttonTemplate = inventory.m_takeAllButton;
      Scrollbar scrollTemplate = inventory.m_recipeListScroll;
      GameObject rowTemplate = inventory.m_recipeElementPrefab;
      TMP_Text titleTemplate = inventory.m_containerName;
      if (inputTemplate == null || buttonTemplate == null || scrollTemplate == null
          || rowTemplate == null || titleTemplate == null)
        throw new InvalidOperationException("A Valheim UI part to copy wasn't found.");
      _font = titleTemplate.font;
      _textColor = titleTemplate.color;
      _bodyFont = inventory.m_recipeDecription != null && inventory.m_recipeDecription.font != null
        ? inventory.m_recipeDecription.font : _font;
      // The recipe list spacing doubles as this window's row height, so copied rows keep the
      // spacing they were designed for.
      _rowHeight = inventory.m_recipeListSpace > 0f ? inventory.m_recipeListSpace : 30f;

      _canvas = new GameObject("CartographyAdmin_MarkerManager", typeof(RectTransform));
      // Kept inactive during construction. Show switches it on once the list is filled.
      _canvas.SetActive(false);
      // An overlay canvas of its own, drawn over the game's own screens.
      Canvas canvas = _canvas.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      canvas.sortingOrder = 30;
      CanvasScaler scaler = _canvas.AddComponent<CanvasScaler>();
      // With matchWidthOrHeight at 1 the scale follows screen height only. At 2560x1440 the factor
      // is 1440 / 1080 ≈ 1.33, so the panel covers about 1653 by 1040 pixels.
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
      scaler.referenceResolution = new Vector2(1920f, 1080f);
      scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
      scaler.matchWidthOrHeight = 1f;
      // Without a raycaster on this canvas none of the buttons, inputs or rows would receive
      // clicks.
      _canvas.AddComponent<GraphicRaycaster>();

      GameObject panelObject = new GameObject("Panel", typeof(RectTransform));
      panelObject.transform.SetParent(_canvas.transform, false);
      _panel = (RectTransform)panelObject.transform;
      // Anchored and pivoted at the canvas centre, so the panel stays centred at any resolution.
      _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0.5f, 0.5f);
      _panel.sizeDelta = new Vector2(PanelWidth, PanelHeight);
      // The same background the chest window uses, made fully opaque.
      CopyImage(FindPanelImage(inventory.m_container), panelObject.AddComponent<Image>());

      // The title is 1.2 times the chest title's size; the summary and status lines use 0.8 times.
      TMP_Text title = MakeText(_panel, "Cartography table markers", Margin, 18f, 1180f, 44f,
        titleTemplate.fontSize * 1.2f);
      title.fontStyle = FontStyles.Bold;
      title.alignment = TextAlignmentOptions.Capline;

      _summary = MakeBodyText(_panel, "", Margin, 62f, 1180f, 28f, titleTemplate.fontSize * 0.8f);
      _search = MakeInput(inputTemplate, _panel, "Search names or owners...", Margin, 88f, 400f, 36f);
      // Each keystroke sets the filter (null becomes an empty string) and rebuilds the list, which
      // returns the scroll to the top.
      _search.onValueChanged.AddListener(delegate(string value)
      {
        if (_suppressEvents)
          return;
        MarkerSession.Filter = value ?? "";
        RebuildList();
      });
      // Turning duplicates-only on runs FindDuplicates before the rebuild. Turning it off only
      // rebuilds. Label and status are refreshed first, from the session.
      _duplicates = MakeButton(buttonTemplate, _panel, MarkerSession.DuplicatesButtonLabel, 450f, 88f, 320f, 36f,
        delegate
        {
          MarkerSession.DuplicatesOnly = !MarkerSession.DuplicatesOnly;
          if (MarkerSession.DuplicatesOnly)
            MarkerSession.FindDuplicates();
          RefreshDuplicatesControls();
          RebuildList();
        });
      _duplicatesStatus = MakeBodyText(_panel, "", 784f, 88f, 330f, 36f, 20f);
      _duplicatesStatus.color = LabelColor;

      // The name header sits at x 30 and is 240 wide; the distance header sits at x 370 and is 220
      // wide.
      _nameHeader = MakeSortHeader(buttonTemplate, Margin, 240f, SortColumn.Name);
      _distanceHeader = MakeSortHeader(buttonTemplate, Margin + 340f, 220f, SortColumn.Distance);

      // The list and detail widgets must all exist before Show calls RebuildList, which touches
      // every one of them through RefreshAll.
      BuildList(scrollTemplate);
      BuildDetail(inputTemplate, buttonTemplate);

      _status = MakeBodyText(_panel, "", Margin, 668f, 1180f, 30f, titleTemplate.fontSize * 0.8f);
      // After a save, the list is rebuilt honouring the keep-scroll option. Undo all always
      // returns to the top.
      _save = MakeButton(buttonTemplate, _panel, "Save to table", Margin, 706f, 240f, 48f, delegate
      {
        MarkerSession.Save();
        _selected = null;
        RebuildList(CartographyAdminPlugin.KeepScrollPosition.Value);
      });
      _undoAll = MakeButton(buttonTemplate, _panel, "Undo all changes", Margin + 260f, 706f, 240f, 48f,
        delegate
        {
          MarkerSession.UndoAll();
          _selected = null;
          RebuildList();
        });
      // Closing goes through MarkerManagerWindow.Close rather than Hide directly.
      MakeButton(buttonTemplate, _panel, "Close", 970f, 706f, 240f, 48f,
        (Action)MarkerManagerWindow.Close);
    }

    private static void BuildList(Scrollbar scrollTemplate)
    {
      // The list is a ScrollRect on a translucent box. Its viewport is inset 4 units and clipped
      // by a RectMask2D. RebuildList sets the height of its content.
      GameObject listObject = new GameObject("List", typeof(RectTransform));
      listObject.transform.SetParent(_panel, false);
      Place((RectTransform)listObject.transform, Margin, ListTop, ListWidth, ListHeight);
      listObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
      _scroll = listObject.AddComponent<ScrollRect>();

      GameObject viewportObject = new GameObject("Viewport", typeof(RectTransform));
      viewportObject.transform.SetParent(listObject.transform, false);
      RectTransform viewport = (RectTransform)viewportObject.transform;
      viewport.anchorMin = Vector2.zero;
      viewport.anchorMax = Vector2.one;
      viewport.offsetMin = new Vector2(4f, 4f);
      viewport.offsetMax = new Vector2(-4f, -4f);
      viewportObject.AddComponent<RectMask2D>();

      GameObject contentObject = new GameObject("Content", typeof(RectTransform));
      contentObject.transform.SetParent(viewport, false);
      _listContent = (RectTransform)contentObject.transform;
      // Top-stretch anchoring with a top pivot. An anchoredPosition.y of 0 shows the first row,
      // and a larger y scrolls further down.
      _listContent.anchorMin = new Vector2(0f, 1f);
      _listContent.anchorMax = new Vector2(1f, 1f);
      _listContent.pivot = new Vector2(0.5f, 1f);
      _listContent.sizeDelta = new Vector2(0f, 0f);

      // The game's own scrollbar, with its listeners cleared so it drives only this list.
      GameObject scrollObject = UnityEngine.Object.Instantiate(scrollTemplate.gameObject, _panel);
      scrollObject.name = "Scrollbar";
      StripGamepad(scrollObject);
      scrollObject.SetActive(true);
      Scrollbar scrollbar = scrollObject.GetComponent<Scrollbar>();
      // The copy's old listeners are dropped before the ScrollRect is given the scrollbar.
      // Assigning verticalScrollbar adds the ScrollRect's own listener, which must not be wiped
      // afterwards.
      scrollbar.onValueChanged = new Scrollbar.ScrollEvent();
      scrollbar.direction = Scrollbar.Direction.BottomToTop;
      Place((RectTransform)scrollObject.transform, Margin + ListWidth + 6f, ListTop, ScrollbarWidth, ListHeight);
      Image track = scrollObject.GetComponent<Image>();
      if (track == null)
        track = scrollObject.AddComponent<Image>();
      // A track without a sprite gets a translucent dark fill so it is still visible.
      track.color = track.sprite != null ? Color.white : new Color(0f, 0f, 0f, 0.45f);
      track.raycastTarget = false;

      // The wheel is handled by HandleWheel (its own step size), so the ScrollRect's own
      // sensitivity is off.
      _scroll.content = _listContent;
      _scroll.viewport = viewport;
      _scroll.horizontal = false;
      _scroll.vertical = true;
      // Clamped movement keeps the content from overshooting past the first or last row.
      _scroll.movementType = ScrollRect.MovementType.Clamped;
      _scroll.scrollSensitivity = 0f;
      _scroll.verticalScrollbar = scrollbar;
      _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    private static void BuildDetail(TMP_InputField inputTemplate, Button buttonTemplate)
    {
      // Base size for detail text; labels and icon notes use 85% of it.
      float fontSize = _font != null ? 22f : 20f;

      // Shown only while nothing is selected. RefreshDetail toggles it against _detailRoot.
      _hint = MakeBodyText(_panel, "Select a marker on the left.", DetailLeft, ListTop, DetailWidth, 40f,
        fontSize);

      // Stretched over the whole panel, so children placed with Place use the same panel
      // coordinates as everything else.
      _detailRoot = new GameObject("Detail", typeof(RectTransform));
      _detailRoot.transform.SetParent(_panel, false);
      RectTransform detail = (RectTransform)_detailRoot.transform;
      detail.anchorMin = Vector2.zero;
      detail.anchorMax = Vector2.one;
      detail.offsetMin = detail.offsetMax = Vector2.zero;

      GameObject iconObject = new GameObject("Icon", typeof(RectTransform));
      iconObject.transform.SetParent(detail, false);
      Place((RectTransform)iconObject.transform, DetailLeft, ListTop, 64f, 64f);
      _detailIcon = iconObject.AddComponent<Image>();
      _detailIcon.preserveAspect = true;
      _detailIcon.raycastTarget = false;
      // May be null when the map's mark can't be found; RefreshDetail checks before using it.
      _detailCrossOut = MakeCrossOutMark(_detailIcon.transform);

      TMP_Text nameLabel = MakeBodyText(detail, "Name", DetailLeft + 84f, 162f, 300f, 26f, fontSize * 0.85f);
      nameLabel.color = LabelColor;
      _nameField = MakeInput(inputTemplate, detail, "No name", DetailLeft + 84f, 188f, ListHeight, 40f);
      // Overrides the zero (no limit) that MakeInput sets.
      _nameField.characterLimit = 40;
      // Writes the name straight into the selected row. Nothing happens when no row is selected or
      // the text was set by code.
      _nameField.onValueChanged.AddListener(delegate(string value)
      {
        if (_suppressEvents || _selected == null)
          return;
        _selected.Name = value ?? "";
        RefreshSelected();
      });

      MakeBodyText(detail, "Icon", DetailLeft, 252f, 300f, 26f, fontSize * 0.85f).color = LabelColor;
      IconButtons.Clear();
      // Buttons are 56 wide at a 64-unit pitch. For example, the fourth (i = 3) starts at x 640 +
      // 192 = 832.
      for (int i = 0; i < MarkerSession.PlayerIcons.Length; i++)
      {
        PinType pin = MarkerSession.PlayerIcons[i];
        IconButtons.Add(new KeyValuePair<PinType, Image>(pin,
          MakeIconButton(detail, pin, DetailLeft + i * 64f, 280f, 56f)));
      }
      // Occupies the same spot as the icon buttons; RefreshDetail shows one or the other.
      _typeNote = MakeBodyText(detail, "", DetailLeft, 280f, DetailWidth, 56f, fontSize * 0.85f);

      // Toggles the crossed-out flag. Clicks on a deleted row are ignored.
      _crossOut = MakeButton(buttonTemplate, detail, "Cross out", DetailLeft, 360f, 190f, 38f,
        delegate { if (_selected != null && !_selected.Deleted) { _selected.Checked = !_selected.Checked; RefreshSelected(); } });

      _owner = MakeBodyText(detail, "", DetailLeft, 428f, DetailWidth, 30f, fontSize);
      _position = MakeBodyText(detail, "", DetailLeft, 460f, DetailWidth, 30f, fontSize);
      _distance = MakeBodyText(detail, "", DetailLeft, 492f, DetailWidth, 30f, fontSize);

      // Toggles the deleted flag. The row stays listed, struck through, so the same button undoes
      // it.
      _delete = MakeButton(buttonTemplate, detail, "Delete", DetailLeft, 556f, 240f, 44f, delegate
      {
        if (_selected != null)
        {
          _selected.Deleted = !_selected.Deleted;
          RefreshSelected();
        }
      });
      // Row.Reset is called, then RefreshSelected repaints the row and details.
      _reset = MakeButton(buttonTemplate, detail, "Reset", DetailLeft + 260f, 556f, 240f, 44f, delegate
      {
        if (_selected != null)
        {
          _selected.Reset();
          RefreshSelected();
        }
      });
    }

    private static void ClearRows()
    {
      // Destroy takes effect at the end of the frame, but the list is emptied at once so no
      // refresh touches the old views.
      foreach (RowView view in RowViews)
        if (view.Root != null)
          UnityEngine.Object.Destroy(view.Root);
      RowViews.Clear();
    }

    private static void RebuildList(bool keepScroll = false)
    {
      // Read before the rows are cleared, so a kept scroll can be restored after the rebuild.
      float keptY = _listContent.anchoredPosition.y;
      ClearRows();
      // Without the recipe row template no rows are made, but the content height below still
      // follows the visible count.
      GameObject template = InventoryGui.instance != null ? InventoryGui.instance.m_recipeElementPrefab : null;
      List<MarkerRow> visible = MarkerSession.VisibleRows();
      if (template != null)
        for (int i = 0; i < visible.Count; i++)
          RowViews.Add(MakeRow(template, visible[i], i));
      // Content height is rows times row height; for example 40 rows at 30 give 1200.
      _listContent.sizeDelta = new Vector2(0f, visible.Count * _rowHeight);
      if (keepScroll)
      {
        // With 1200 of content and a viewport of 486 − 8 = 478, the largest offset is 722. The
        // kept offset is clamped to 0..722, and a short list clamps to 0.
        float maxY = Mathf.Max(0f, _listContent.sizeDelta.y - _scroll.viewport.rect.height);
        _listContent.anchoredPosition = new Vector2(_listContent.anchoredPosition.x,
          Mathf.Clamp(keptY, 0f, maxY));
      }
      else
      {
        // A normalised position of 1 is the top of a vertical ScrollRect.
        _scroll.verticalNormalizedPosition = 1f;
      }
      // A selected marker that's no longer in the list is deselected.
      if (_selected != null && !visible.Contains(_selected))
        _selected = null;
      RefreshSortHeaders();
      RefreshAll();
    }

    /// <summary>
    /// A column header built on a copy of the game's button; clicking it sorts on its column.
    /// Returns the header's text so it can show the sort state.
    /// </summary>
    private static TMP_Text MakeSortHeader(Button template, float x, float width, SortColumn column)
    {
      // Starts with the enum name as its label; RefreshSortHeaders replaces it on every rebuild.
      return MakeButton(template, _panel, column.ToString(), x, HeaderTop, width, HeaderHeight,
        delegate
        {
          // The session decides the column and direction; the list is rebuilt in the new order
          // with the scroll reset.
          MarkerSession.SortOn(column);
          RebuildList();
        }).GetComponentInChildren<TMP_Text>(true);
    }

    /// <summary>
    /// The Duplicates buttons' state, in one place.
    /// </summary>
    private static void RefreshDuplicatesControls()
    {
      SetButtonText(_duplicates, MarkerSession.DuplicatesButtonLabel);
      _duplicatesStatus.text = MarkerSession.DuplicatesStatus;
    }

    private static void RefreshSortHeaders()
    {
      // Guards calls made before both headers exist.
      if (_nameHeader == null || _distanceHeader == null)
        return;
      // Only the active column's header shows its direction; the other shows just its name.
      bool onName = MarkerSession.SortBy == SortColumn.Name;
      bool descending = MarkerSession.SortDescending;
      _nameHeader.text = onName
        ? (descending ? "Name (Z-A)" : "Name (A-Z)") : "Name";
      _distanceHeader.text = onName
        ? "Distance" : (descending ? "Distance (farthest)" : "Distance (nearest)");
    }

    /// <summary>
    /// One row, built from the game's recipe row: its background box, icon box and name box.
    /// What a chest row carries and a marker doesn't (durability, quality) is switched off.
    /// </summary>
    private static RowView MakeRow(GameObject template, MarkerRow row, int index)
    {
      // Row i sits at y −i × row height below the content's top, so index 3 at 30 units is placed
      // at −90.
      GameObject clone = UnityEngine.Object.Instantiate(template, _listContent);
      clone.name = "Marker";
      StripGamepad(clone);
      clone.SetActive(true);
      RectTransform rect = (RectTransform)clone.transform;
      rect.anchorMin = new Vector2(0f, 1f);
      rect.anchorMax = new Vector2(1f, 1f);
      rect.pivot = new Vector2(0.5f, 1f);
      rect.sizeDelta = new Vector2(0f, _rowHeight);
      rect.anchoredPosition = new Vector2(0f, -index * _rowHeight);
      // Children are looked up by these exact names. Any that are missing are skipped, leaving
      // their RowView field null.
      Transform durability = clone.transform.Find("Durability");
      if (durability != null)
        durability.gameObject.SetActive(false);
      Transform quality = clone.transform.Find("QualityLevel");
      if (quality != null)
        quality.gameObject.SetActive(false);

      RowView view = new RowView
      {
        Row = row,
        Root = clone,
        Icon = clone.transform.Find("icon")?.GetComponent<Image>(),
        Name = clone.transform.Find("name")?.GetComponent<TMP_Text>(),
        Selected = clone.transform.Find("selected")?.gameObject
      };

      // Must run after the row's own size is set, because it measures the name box against the
      // row's rect.
      if (view.Name != null)
        KeepNameOnOneLine(view.Name, rect);
      // Created with the name's font size, or 18 without a name box, then re-anchored to the row's
      // right edge, 110 wide and inset 10.
      TMP_Text distance = MakeText(clone.transform, "", 0f, 0f, RowDistanceWidth, _rowHeight,
        view.Name != null ? view.Name.fontSize : 18f);
      if (view.Name != null && view.Name.font != null)
        distance.font = view.Name.font;
      distance.color = LabelColor;
      RectTransform distanceRect = distance.rectTransform;
      distanceRect.anchorMin = new Vector2(1f, 0f);
      distanceRect.anchorMax = new Vector2(1f, 1f);
      distanceRect.pivot = new Vector2(1f, 0.5f);
      distanceRect.sizeDelta = new Vector2(RowDistanceWidth, 0f);
      distanceRect.anchoredPosition = new Vector2(-10f, 0f);
      distance.alignment = TextAlignmentOptions.CaplineRight;
      view.Distance = distance;

      view.CrossOut = view.Icon != null ? MakeCrossOutMark(view.Icon.transform) : null;

      // The recipe row's handlers are replaced by one that selects this row. RefreshAll repaints
      // without rebuilding, so the scroll stays put.
      Button button = clone.GetComponent<Button>();
      if (button != null)
      {
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(delegate { _selected = row; RefreshAll(); });
      }
      AddHitArea(clone);
      RefreshRow(view);
      return view;
    }

    private static void RefreshRow(RowView view)
    {
      MarkerRow row = view.Row;
      // Deleted rows show their icon at 35% opacity, as the detail panel does.
      if (view.Icon != null)
      {
        view.Icon.sprite = LocalMap.GetIcon(row.Type);
        view.Icon.color = row.Deleted ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
      }
      if (view.CrossOut != null)
        view.CrossOut.SetActive(row.Checked);
      if (view.Name != null)
      {
        // An empty name shows as "(no name)"; any other name goes through
        // MarkerSession.DisplayName.
        string label = row.Name.Length > 0 ? MarkerSession.DisplayName(row.Name) : "(no name)";
        // The owner is smaller and in grey, after the name's own (coloured) text.
        string owner = " <size=75%><color=#B0A58C>" + MarkerSession.OwnerLabel(row.Original) + "</color></size>";
        // Deleted wins over changed: a changed row that is also deleted shows only the red
        // strike-through.
        if (row.Deleted)
          view.Name.text = "<color=#FF7A6B><s>" + label + "</s></color>" + owner;
        else if (row.Changed)
          view.Name.text = "<color=#FFD966>" + label + "</color>" + owner;
        else
          view.Name.text = label + owner;
      }
      if (view.Distance != null)
        view.Distance.text = $"{MarkerSession.DistanceTo(row):0} m";
      // Only the view whose row is _selected, by reference, shows the game's highlight.
      if (view.Selected != null)
        view.Selected.SetActive(row == _selected);
    }

    private static void RefreshAll()
    {
      // Every row is repainted, since a new selection must move the highlight between rows.
      foreach (RowView view in RowViews)
        RefreshRow(view);
      RefreshDetail();
      RefreshSummary();
    }

    private static void RefreshSelected()
    {
      // After an edit to the selected row only its own view changes, so the others are left alone.
      foreach (RowView view in RowViews)
        if (view.Row == _selected)
          RefreshRow(view);
      RefreshDetail();
      RefreshSummary();
    }

    private static void RefreshSummary()
    {
      // For example, 50 markers with 12 shown and 3 changes reads "50 markers on this table, 12
      // shown, 3 unsaved change(s)".
      int changes = MarkerSession.ChangeCount;
      int shown = RowViews.Count;
      int total = MarkerSession.Rows.Count;
      _summary.text = $"{total} markers on this table"
        + (shown != total ? $", {shown} shown" : "")
        + (changes > 0 ? $", <color=#FFD966>{changes} unsaved change(s)</color>" : "");
      _status.text = MarkerSession.Status;
      // Save and undo are clickable only while there is at least one unsaved change.
      _save.interactable = changes > 0;
      _undoAll.interactable = changes > 0;
    }

    private static void RefreshDetail()
    {
      MarkerRow row = _selected;
      _hint.gameObject.SetActive(row == null);
      _detailRoot.SetActive(row != null);
      if (row == null)
        return;
      _detailIcon.sprite = LocalMap.GetIcon(row.Type);
      _detailIcon.color = row.Deleted ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
      if (_detailCrossOut != null)
        _detailCrossOut.SetActive(row.Checked);
      // Suppressed so setting the box doesn't write back into the row. While the user types, the
      // box already equals the name and is left untouched.
      _suppressEvents = true;
      if (_nameField.text != row.Name)
        _nameField.text = row.Name;
      _suppressEvents = false;
      _nameField.interactable = !row.Deleted;
      // Icon choices appear only for player-icon markers. The current type is drawn fully opaque
      // and the others at 35%.
      bool player = MarkerSession.IsPlayerIcon(row.Type);
      foreach (KeyValuePair<PinType, Image> pair in IconButtons)
      {
        pair.Value.transform.parent.gameObject.SetActive(player);
        pair.Value.color = pair.Key == row.Type ? Color.white : new Color(1f, 1f, 1f, 0.35f);
      }
      _typeNote.gameObject.SetActive(!player);
      // Game-placed markers get this note in place of the icon choices.
      _typeNote.text = player ? "" : $"This is a {row.Type} marker placed by the game; its icon can't be changed.";
      SetButtonText(_crossOut, row.Checked ? "Remove cross" : "Cross out");
      _crossOut.interactable = !row.Deleted;
      SetButtonText(_delete, row.Deleted ? "Undo delete" : "Delete");
      // Reset is offered only for a row that differs from its original.
      _reset.interactable = row.Changed;
      _owner.text = "Owner: <color=orange>" + MarkerSession.OwnerLabel(row.Original) + "</color>";
      // Shows x and z of the original position: the horizontal plane, with y being height.
      _position.text = $"Position: <color=orange>{row.Original.Pos.x:0}, {row.Original.Pos.z:0}</color>";
      _distance.text = $"Distance: <color=orange>{MarkerSession.DistanceTo(row):0} m</color>";
    }

    /// <summary>
    /// A fresh clone of the cross-out mark the map uses on a pin (its 'Checked' part), on the
    /// given parent, stretched over it and starting switched off. Null when the loaded game
    /// doesn't have it where expected.
    /// </summary>
    private static GameObject MakeCrossOutMark(Transform icon)
    {
      // The mark is the "Checked" child of the map's pin prefab. When it is absent the warning is
      // logged once, and callers store null.
      bool missing = Minimap.instance == null || Minimap.instance.m_pinPrefab == null;
      Transform source = missing ? null : Minimap.instance.m_pinPrefab.transform.Find("Checked");
      if (source == null)
      {
        if (!_crossOutMissingLogged)
          CartographyAdminPlugin.Log.LogWarning("Couldn't find the map's cross-out mark; crossed-out markers " +
            "won't show it in the list.");
        _crossOutMissingLogged = true;
        return null;
      }
      // worldPositionStays is false, so the copy takes its layout from the icon rather than the
      // pin.
      GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, icon, false);
      clone.name = "CrossOut";
      RectTransform rect = clone.transform as RectTransform;
      if (rect != null)
      {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
      }
      // An X drawn over a marker icon shouldn't catch the mouse over the icon.
      foreach (Graphic graphic in clone.GetComponentsInChildren<Graphic>(true))
        graphic.raycastTarget = false;
      // Starts hidden; RefreshRow and RefreshDetail switch it with the row's crossed-out flag.
      clone.SetActive(false);
      return clone;
    }

    // ----- helpers -----

    private static void Place(RectTransform rect, float x, float y, float width, float height)
    {
      // Anchor and pivot at top-left with y negated. For example, Place(r, 30, 164, 560, 486) puts
      // the box 30 right and 164 down from the parent's corner.
      rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
      rect.anchoredPosition = new Vector2(x, -y);
      rect.sizeDelta = new Vector2(width, height);
    }

    private static TMP_Text MakeText(Transform parent, string text, float x, float y, float width, float height,
      float fontSize)
    {
      GameObject textObject = new GameObject("Text", typeof(RectTransform));
      textObject.transform.SetParent(parent, false);
      Place((RectTransform)textObject.transform, x, y, width, height);
      // Inactive while the component is added, so its initial mesh build doesn't happen before
      // the font is set; then switched on.
      textObject.SetActive(false);
      TextMeshProUGUI label = textObject.AddComponent<TextMeshProUGUI>();
      if (_font != null)
        label.font = _font;
      textObject.SetActive(true);
      // Every text is single-line with an ellipsis and ignores the mouse. Rich text is on because
      // rows and details use colour, size and strike tags.
      label.fontSize = fontSize;
      label.color = _textColor;
      label.alignment = TextAlignmentOptions.CaplineLeft;
      label.textWrappingMode = TextWrappingModes.NoWrap;
      label.overflowMode = TextOverflowModes.Ellipsis;
      label.raycastTarget = false;
      label.richText = true;
      label.text = text;
      return label;
    }

    /// <summary>
    /// Body text: the recipe description's font, in plain white (the title keeps its parchment
    /// colour).
    /// </summary>
    private static TMP_Text MakeBodyText(Transform parent, string text, float x, float y, float width,
      float height, float fontSize)
    {
      // Same layout as MakeText; only the font and colour change.
      TMP_Text label = MakeText(parent, text, x, y, width, height, fontSize);
      if (_bodyFont != null)
        label.font = _bodyFont;
      label.color = BodyColor;
      return label;
    }

    /// <summary>
    /// A marker's name on one line, ellipsised if too long (the recipe row's name box wraps by
    /// default). The box keeps its own left edge and height and is stretched across the row,
    /// leaving room on the right for the distance label.
    /// </summary>
    private static void KeepNameOnOneLine(TMP_Text name, RectTransform row)
    {
      // Without NoWrap a long name would wrap inside the row's fixed height.
      name.textWrappingMode = TextWrappingModes.NoWrap;
      name.overflowMode = TextOverflowModes.Ellipsis;
      RectTransform rect = name.rectTransform;
      // The name box's left edge, measured from the row's left edge. In a 552-wide centred row,
      // xMin is −276. A name at local x −200 with rect.xMin −50 gives −250 + 276 = 26.
      float x = rect.localPosition.x + rect.rect.xMin - row.rect.xMin;
      Vector2 min = rect.offsetMin, max = rect.offsetMax;
      // Only the horizontal anchors change. The vertical anchors and offsets are kept, so the
      // box's height and vertical spot stay as designed.
      rect.anchorMin = new Vector2(0f, rect.anchorMin.y);
      rect.anchorMax = new Vector2(1f, rect.anchorMax.y);
      rect.offsetMin = new Vector2(x, min.y);
      rect.offsetMax = new Vector2(-126f, max.y); // the distance label + a little gap
    }

    /// <summary>
    /// A button built on a copy of the inventory's own button, with its gamepad helpers
    /// removed and its click handlers replaced by the given one.
    /// </summary>
    private static Button MakeButton(Button template, Transform parent, string label, float x, float y, float width,
      float height, Action onClick)
    {
      // Each button is named after its label. Its template's take-all click handlers are replaced,
      // so only the given action runs.
      GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, parent);
      clone.name = label;
      StripGamepad(clone);
      clone.SetActive(true);
      Place((RectTransform)clone.transform, x, y, width, height);
      Button button = clone.GetComponent<Button>();
      button.onClick = new Button.ButtonClickedEvent();
      button.onClick.AddListener(delegate { onClick(); });
      // Forced on, whatever state the template button was in when copied.
      button.interactable = true;
      SetButtonText(button, label);
      AddHitArea(clone);
      return button;
    }

    /// <summary>
    /// Scrolls this window's list by the option's number of rows per wheel step, only while
    /// the mouse is over the list.
    /// </summary>
    internal static void HandleWheel()
    {
      // Does nothing unless the window is built, open and the wheel moved.
      if (_scroll == null || _canvas == null || !_canvas.activeSelf)
        return;
      float wheel = Input.mouseScrollDelta.y;
      if (Mathf.Approximately(wheel, 0f))
        return;
      // The null camera matches this window's ScreenSpaceOverlay canvas.
      if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_scroll.transform,
        Input.mousePosition, null))
        return;
      float maxY = Mathf.Max(0f, _listContent.sizeDelta.y - _scroll.viewport.rect.height);
      // Wheel up is positive and lowers y, moving toward the first row. With a 30 row height and 3
      // rows per step, one notch moves 90.
      float y = _listContent.anchoredPosition.y - wheel * _rowHeight * CartographyAdminPlugin.ScrollRowsPerStep.Value;
      // Stops leftover scroll inertia so it doesn't carry on after the jump.
      _scroll.StopMovement();
      _listContent.anchoredPosition = new Vector2(_listContent.anchoredPosition.x, Mathf.Clamp(y, 0f, maxY));
    }

    /// <summary>
    /// Flags so the button layout and the missing cross-out warning each log only once per run.
    /// </summary>
    private static bool _buttonLayoutLogged;
    private static bool _crossOutMissingLogged;

    /// <summary>
    /// Logs the parts of the first copied button once (name, type, size and whether it catches
    /// the mouse), then gives the button an invisible background over its whole face.
    /// </summary>
    private static void AddHitArea(GameObject buttonObject)
    {
      if (!_buttonLayoutLogged)
      {
        // Only the first button to pass through here is logged, at debug level.
        _buttonLayoutLogged = true;
        foreach (Graphic graphic in buttonObject.GetComponentsInChildren<Graphic>(true))
        {
          UnityEngine.Rect rect = graphic.rectTransform.rect;
          CartographyAdminPlugin.Log.LogDebug($"Button template part '{graphic.name}' ({graphic.GetType().Name}): " +
            $"{rect.width:0}x{rect.height:0}, raycast {graphic.raycastTarget}.");
        }
      }
      // An invisible background box stretching over all of the button behind its own parts, so
      // a clone whose own background doesn't cover its whole face still catches the mouse
      // everywhere.
      GameObject area = new GameObject("HitArea", typeof(RectTransform));
      area.transform.SetParent(buttonObject.transform, false);
      // First sibling so it is drawn behind the button's own parts. A fully transparent Image
      // still receives raycasts while raycastTarget is on.
      area.transform.SetAsFirstSibling();
      RectTransform rect2 = (RectTransform)area.transform;
      rect2.anchorMin = Vector2.zero;
      rect2.anchorMax = Vector2.one;
      rect2.offsetMin = rect2.offsetMax = Vector2.zero;
      Image hit = area.AddComponent<Image>();
      hit.color = new Color(0f, 0f, 0f, 0f);
      hit.raycastTarget = true;
    }

    private static void SetButtonText(Button button, string label)
    {
      // Searches inactive children too. A button without text is left as it is.
      TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
      if (text != null)
        text.text = label;
    }

    /// <summary>
    /// An input of its own, from a copy of the map's name box so it has its geometry and
    /// colours, with all its event handlers replaced and no length limit.
    /// </summary>
    private static TMP_InputField MakeInput(TMP_InputField template, Transform parent, string placeholder, float x,
      float y, float width, float height)
    {
      GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, parent);
      clone.name = "Input";
      StripGamepad(clone);
      clone.SetActive(true);
      Place((RectTransform)clone.transform, x, y, width, height);
      TMP_InputField field = clone.GetComponent<TMP_InputField>();
      // All five event lists are replaced, so the map's rename handlers never fire from this copy.
      field.onValueChanged = new TMP_InputField.OnChangeEvent();
      field.onEndEdit = new TMP_InputField.SubmitEvent();
      field.onSubmit = new TMP_InputField.SubmitEvent();
      field.onSelect = new TMP_InputField.SelectionEvent();
      field.onDeselect = new TMP_InputField.SelectionEvent();
      // In TMP an input's character limit of 0 means no limit.
      field.characterLimit = 0;
      field.interactable = true;
      field.text = "";
      // The placeholder is set only when it is a TMP text.
      TMP_Text placeholderText = field.placeholder as TMP_Text;
      if (placeholderText != null)
        placeholderText.text = placeholder;
      return field;
    }

    /// <summary>
    /// An icon choice button: a plain box with its own hit area and a copy of that icon inside.
    /// </summary>
    private static Image MakeIconButton(Transform parent, PinType icon, float x, float y, float size)
    {
      // A 35% black box acts as the button's target graphic, with the icon inset 6 units inside
      // it.
      GameObject container = new GameObject(icon.ToString(), typeof(RectTransform));
      container.transform.SetParent(parent, false);
      Place((RectTransform)container.transform, x, y, size, size);
      Image background = container.AddComponent<Image>();
      background.color = new Color(0f, 0f, 0f, 0.35f);
      Button button = container.AddComponent<Button>();
      button.targetGraphic = background;
      button.onClick.AddListener(delegate
      {
        // Ignored for deleted rows and for game-placed marker types, matching what RefreshDetail
        // shows.
        if (_selected != null && !_selected.Deleted && MarkerSession.IsPlayerIcon(_selected.Type))
        {
          _selected.Type = icon;
          RefreshSelected();
        }
      });
      GameObject iconObject = new GameObject("Icon", typeof(RectTransform));
      iconObject.transform.SetParent(container.transform, false);
      RectTransform rect = (RectTransform)iconObject.transform;
      rect.anchorMin = Vector2.zero;
      rect.anchorMax = Vector2.one;
      rect.offsetMin = new Vector2(6f, 6f);
      rect.offsetMax = new Vector2(-6f, -6f);
      Image image = iconObject.AddComponent<Image>();
      image.sprite = LocalMap.GetIcon(icon);
      image.preserveAspect = true;
      image.raycastTarget = false;
      // The inner image is returned; RefreshDetail tints it and toggles its parent, which is the
      // whole box.
      return image;
    }

    /// <summary>
    /// Removes the gamepad helpers a cloned Valheim element carries, along with their hints,
    /// so cloned elements behave only as mouse-and-keyboard controls.
    /// </summary>
    private static void StripGamepad(GameObject clone)
    {
      // DestroyImmediate removes the helpers before callers switch the clone on. The hint is
      // destroyed first, because its reference lives on the component being destroyed.
      foreach (UIGamePad gamepad in clone.GetComponentsInChildren<UIGamePad>(true))
      {
        if (gamepad.m_hint != null)
          UnityEngine.Object.DestroyImmediate(gamepad.m_hint);
        UnityEngine.Object.DestroyImmediate(gamepad);
      }
    }

    /// <summary>
    /// The chest window's panel background: the largest image with a sprite whose material is
    /// the game's window material ("litpanel"), or else the largest image with a sprite.
    /// </summary>
    private static Image FindPanelImage(Transform root)
    {
      // Two running maxima: the largest "litpanel" image and the largest image of any kind. For
      // example, a 400x300 litpanel image (area 120000) wins over a 1000x800 plain one.
      Image bestWindow = null;
      Image best = null;
      float bestWindowArea = 0f;
      float bestArea = 0f;
      foreach (Image image in root.GetComponentsInChildren<Image>(true))
      {
        // Images without a sprite never count.
        if (image.sprite == null)
          continue;
        UnityEngine.Rect rect = image.rectTransform.rect;
        float area = rect.width * rect.height;
        // The material name only has to contain "litpanel", ignoring case.
        if (image.material != null && image.material.name.IndexOf("litpanel", StringComparison.OrdinalIgnoreCase) >= 0
          && area > bestWindowArea)
        {
          bestWindow = image;
          bestWindowArea = area;
        }
        if (area > bestArea)
        {
          best = image;
          bestArea = area;
        }
      }
      Image found = bestWindow != null ? bestWindow : best;
      if (found == null)
        throw new InvalidOperationException("No panel background found on the chest panel.");
      CartographyAdminPlugin.Log.LogInfo($"Marker manager background: '{found.name}' " +
        $"(sprite '{found.sprite.name}', material '{(found.material != null ? found.material.name : "none")}').");
      return found;
    }

    private static void CopyImage(Image source, Image target)
    {
      target.sprite = source.sprite;
      target.type = source.type;
      target.material = source.material;
      // Everything is copied as-is except alpha, which is forced to 1. fillCenter is set so a
      // sliced sprite's middle is drawn too.
      target.color = new Color(source.color.r, source.color.g, source.color.b, 1f);
      target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
      target.fillCenter = true;
    }
  }
}
