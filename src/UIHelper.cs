using UnityEngine;

public static class UIHelper
{
    // The Canvas on the GameObject of that name; the object and its Canvas are made when missing.
    public static Canvas FindUICanvas(string name)
    {
        GameObject go = GameObject.Find(name);
        if (go == null)
            go = new GameObject(name);
        Canvas canvas = go.GetComponent<Canvas>();
        if (canvas != null)
            return canvas;
        if (go.GetComponent<RectTransform>() == null)
            go.AddComponent<RectTransform>();
        return go.AddComponent<Canvas>();
    }
}
