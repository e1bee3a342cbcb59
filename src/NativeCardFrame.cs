/*
 * Card frames made of the game's own card sprites. NativeCardFrame lays the stone card behind a panel with its
 * line ornaments along the lower edge and, mirrored, along the upper edge. NativeCardDivider draws one ornament
 * line across the meter under the boss rows, moving with the table's scroll and hidden outside its viewport.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrigadeDps;

/// <summary>Stone card and mirrored edge ornaments behind one panel, stretched with it.</summary>
internal sealed class NativeCardFrame
{
    private const float OrnamentHeight = 24f;
    private readonly Image stone, lower, upper;

    internal NativeCardFrame(RectTransform panel, Sprite stone, Sprite lines)
    {
        // Added first and moved to the back, in reverse order, so the stone stays behind the ornaments.
        upper = Ornament(panel, "CardLinesTop", lines, 1);
        lower = Ornament(panel, "CardLinesBottom", lines, 0);
        this.stone = Stretched(panel, "CardStone", stone);
        this.stone.rectTransform.SetAsFirstSibling();
    }

    /// <summary>Sets the card's opacity; the ornaments keep the same alpha as the stone.</summary>
    internal void Layout(float opacity)
    {
        stone.color = new Color(1, 1, 1, opacity);
        lower.color = upper.color = new Color(1, 1, 1, opacity);
    }

    internal static Image Stretched(Transform parent, string name, Sprite sprite)
    {
        var rectTransform = new GameObject(name).AddComponent<RectTransform>();
        rectTransform.SetParent(parent, false);
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.offsetMin = rectTransform.offsetMax = Vector2.zero;
        var image = rectTransform.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>An ornament strip along the lower (edge 0) or upper (edge 1) edge; the upper one is flipped.</summary>
    private static Image Ornament(RectTransform panel, string name, Sprite lines, float edge)
    {
        var image = Stretched(panel, name, lines);
        var rectTransform = image.rectTransform;
        rectTransform.SetAsFirstSibling();
        rectTransform.anchorMin = new Vector2(0, edge);
        rectTransform.anchorMax = new Vector2(1, edge);
        rectTransform.pivot = new Vector2(.5f, 0);
        rectTransform.anchoredPosition = Vector2.zero;
        rectTransform.sizeDelta = new Vector2(0, OrnamentHeight);
        if (edge > 0) rectTransform.localScale = new Vector3(1, -1, 1);
        return image;
    }
}

/// <summary>One ornament line across the meter, placed under the boss rows.</summary>
internal sealed class NativeCardDivider
{
    private const float Height = 12f;
    /// <summary>The divider sits in the middle of the 24-unit gap that the rows leave for it.</summary>
    private const float GapMiddle = 12f;
    private readonly Image line;

    internal NativeCardDivider(RectTransform panel, Sprite stone, Sprite lines)
    {
        line = NativeCardFrame.Stretched(panel, "BossDivider", lines);
        line.color = new Color(1, 1, 1, .8f);
        var rectTransform = line.rectTransform;
        rectTransform.anchorMin = rectTransform.anchorMax = rectTransform.pivot = new Vector2(0, 1);
        line.gameObject.SetActive(false);
    }

    /// <summary>
    /// y is the gap's top within the rows and scroll the rows' scroll offset; the divider shows only while enabled
    /// and inside the viewport.
    /// </summary>
    internal void Place(bool enabled, float width, float viewportHeight, float padding, float y, float scroll)
    {
        var top = y + GapMiddle - scroll;
        line.gameObject.SetActive(enabled && top >= 0 && top <= viewportHeight);
        var rectTransform = line.rectTransform;
        rectTransform.anchoredPosition = new Vector2(padding, -(padding + top - Height / 2));
        rectTransform.sizeDelta = new Vector2(width - 2 * padding, Height);
    }

    internal void DestroyArtwork() => Object.Destroy(line.gameObject);
}
