using UnityEngine;

namespace Spyglass
{
    // The spyglass's inventory icon, drawn pixel by pixel from its own model: each segment under
    // attach/model laid along the diagonal, eyepiece low and to the left, as long and as wide as it
    // is, in its material's colour.
    internal static class Icon
    {
        private const int Size = 64;
        private const int Margin = 4;

        public static void MakeItem(GameObject item)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            Transform model = item != null ? item.transform.Find("attach/model") : null;
            if (drop == null || model == null || model.childCount == 0) return;

            float start = float.MaxValue;
            float end = float.MinValue;
            for (int i = 0; i < model.childCount; i++)
            {
                Transform part = model.GetChild(i);
                start = Mathf.Min(start, part.localPosition.y - part.localScale.y);
                end = Mathf.Max(end, part.localPosition.y + part.localScale.y);
            }

            // Pixels per metre of the model, so its whole length fits the diagonal.
            float scale = (Size - 2 * Margin) * Mathf.Sqrt(2f) / Mathf.Max(0.01f, end - start);
            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float dx = x + 0.5f - Margin;
                    float dy = y + 0.5f - Margin;
                    float along = start + (dx + dy) / Mathf.Sqrt(2f) / scale;
                    float across = Mathf.Abs(dx - dy) / Mathf.Sqrt(2f);

                    // Later segments lie over earlier ones, as the rings sit over the tubes.
                    for (int i = 0; i < model.childCount; i++)
                    {
                        Transform part = model.GetChild(i);
                        float middle = part.localPosition.y;
                        float radius = Mathf.Max(0.5f, part.localScale.x * 0.5f * scale);
                        if (Mathf.Abs(along - middle) > part.localScale.y || across > radius) continue;
                        MeshRenderer renderer = part.GetComponent<MeshRenderer>();
                        Color color = renderer != null && renderer.sharedMaterial != null
                            ? renderer.sharedMaterial.color
                            : Color.gray;
                        color.a = 1f;
                        pixels[y * Size + x] = color;
                    }
                }
            }

            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = item.name + "_icon" };
            texture.SetPixels32(pixels);
            texture.Apply();
            drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f)) };
        }
    }
}
