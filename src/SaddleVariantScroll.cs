/*
 * Wraps the saddle-style grid of the variant dialog in a vertically scrolling viewport once the
 * grid needs more than three rows. The prefix removes a scroll root left by an earlier Setup. The
 * postfix builds a scroll root, a masked viewport, a content panel and a scrollbar. It then moves
 * every element into the content on a grid of the dialog's spacing and scrolls so the selected
 * variant's row is visible.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RenteNo;

[HarmonyPatch(typeof(VariantDialog), "Setup")]
internal static class SaddleVariantScroll
{
	private const string Root = "ZF_SaddleStyleScroll";

	[HarmonyPrefix]
	private static void Prefix(VariantDialog __instance)
	{
		Transform child = __instance.m_listRoot.Find(Root);
		if (!child) return;
		// Destroy only takes effect at the end of the frame, so the old root is hidden at once.
		child.gameObject.SetActive(false);
		Object.Destroy(child.gameObject);
	}

	[HarmonyPostfix]
	private static void Postfix(VariantDialog __instance, ItemDrop.ItemData item, List<GameObject> ___m_elements)
	{
		string species = SaddleStyles.Species(item);
		// Items without a saddle species and empty grids keep the stock layout.
		if (species.Length == 0 || ___m_elements.Count == 0) return;

		RectTransform listRoot = (RectTransform)__instance.m_listRoot;
		int columns = Mathf.Max(1, __instance.m_gridWidth);
		int rows = Mathf.CeilToInt((float)___m_elements.Count / columns);
		// Example: 13 elements in 4 columns give ceil(3.25) = 4 rows, so the scroll view is built;
		// three or fewer rows keep the native layout.
		if (rows <= 3) return;

		float step = __instance.m_spacing;
		RectTransform first = (RectTransform)___m_elements[0].transform;
		Vector3 topLeft = listRoot.InverseTransformPoint(first.TransformPoint(new Vector3(first.rect.xMin, first.rect.yMax)));
		float width = (columns - 1) * step + first.rect.width;
		// The viewport shows exactly three rows: two spacing steps plus one element height.
		float height = 2f * step + first.rect.height;

		RectTransform scroll = Rect(Root, listRoot);
		scroll.localPosition = topLeft;
		// The extra 14 units leave room for the 12-unit scrollbar placed 2 units right of the
		// viewport.
		scroll.sizeDelta = new Vector2(width + 14f, height);
		ScrollRect scrollRect = scroll.gameObject.AddComponent<ScrollRect>();

		RectTransform viewport = Rect("Viewport", scroll);
		viewport.sizeDelta = new Vector2(width, height);
		viewport.gameObject.AddComponent<RectMask2D>();
		viewport.gameObject.AddComponent<Image>().color = Color.clear;
		RectTransform content = Rect("Skins", viewport);
		content.sizeDelta = new Vector2(width, (rows - 1) * step + first.rect.height);

		for (int i = 0; i < ___m_elements.Count; i++)
		{
			RectTransform element = (RectTransform)___m_elements[i].transform;
			Vector2 size = element.rect.size;
			element.SetParent(content, false);
			element.anchorMin = element.anchorMax = new Vector2(0f, 1f);
			element.sizeDelta = size;
			// Element i goes to column i % columns and row i / columns; the pivot terms offset
			// from the top-left anchor, so elements whose pivot is not top-left still line up.
			element.anchoredPosition = new Vector2(i % columns * step + size.x * element.pivot.x, -(i / columns) * step - size.y * (1f - element.pivot.y));
		}

		RectTransform bar = Rect("Scrollbar", scroll);
		bar.sizeDelta = new Vector2(12f, height);
		bar.anchoredPosition = new Vector2(width + 2f, 0f);
		bar.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.08f, 0.04f, 0.9f);
		Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
		RectTransform handle = Rect("Handle", bar);
		handle.anchorMin = Vector2.zero;
		handle.anchorMax = Vector2.one;
		handle.sizeDelta = Vector2.zero;
		Image handleImage = handle.gameObject.AddComponent<Image>();
		handleImage.color = new Color(0.8f, 0.61f, 0.31f);
		scrollbar.direction = Scrollbar.Direction.BottomToTop;
		scrollbar.handleRect = handle;
		scrollbar.targetGraphic = handleImage;

		scrollRect.viewport = viewport;
		scrollRect.content = content;
		scrollRect.horizontal = false;
		scrollRect.vertical = true;
		scrollRect.movementType = ScrollRect.MovementType.Clamped;
		scrollRect.scrollSensitivity = step;
		scrollRect.verticalScrollbar = scrollbar;
		// Integer division gives the selected row; the variant index is clamped to the element
		// range first.
		float selectedRow = Mathf.Clamp(item.m_variant, 0, ___m_elements.Count - 1) / columns;
		// Puts the selected row in the middle of the three visible rows by placing row r-1 at the
		// top: offset (r-1)/(rows-3), clamped and inverted since 1 means top. Example: 5 rows, row
		// 2 gives 0.5.
		scrollRect.verticalNormalizedPosition = 1f - Mathf.Clamp01((Mathf.Floor(selectedRow) - 1f) / (rows - 3));
	}

	private static RectTransform Rect(string name, Transform parent)
	{
		// Creates a child anchored and pivoted at its parent's top-left corner, so every offset in
		// the postfix is measured from that corner.
		RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
		rect.SetParent(parent, false);
		rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
		rect.pivot = new Vector2(0f, 1f);
		rect.anchoredPosition = Vector2.zero;
		return rect;
	}
}
