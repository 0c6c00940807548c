/*
 * Builds a screen overlay with a centred, semi-transparent black panel and red text reporting that
 * inputs are disabled. Initialize builds it and then hides it; Show and Hide only toggle the
 * container. Errors are logged, not thrown.
 */
using System;
using FFSPeak.UI;
using PEAKLib.UI;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FFSPeak.UI;

public class InputDisabledUI : Singleton<InputDisabledUI>
{
	private GameObject uiContainer;

	public void Show()
	{
		// Before CreateUI has set the container, Show and Hide do nothing.
		uiContainer?.SetActive(true);
	}

	public void Hide()
	{
		uiContainer?.SetActive(false);
	}

	protected override void Initialize()
	{
		try
		{
			CreateUI();
			Hide();
			Plugin.Logger.LogMessage("InputDisabledUI initialized");
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogError("Error initializing InputDisabledUI: " + ex.Message + " \n " + ex.StackTrace);
		}
	}

	private void CreateUI()
	{
		try
		{
			Plugin.Logger.LogMessage("Creating InputDisabledUI");
			uiContainer = new GameObject("InputDisabledUI");
			uiContainer.transform.SetParent(base.transform, worldPositionStays: false);
			Canvas canvas = uiContainer.AddComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			// A sorting order of 500 draws this canvas above overlay canvases with a lower order.
			canvas.sortingOrder = 500;
			CanvasScaler canvasScaler = uiContainer.AddComponent<CanvasScaler>();
			canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			// Scaling from 1920x1080 keeps the 840x160 panel at the same share of the screen at
			// other resolutions.
			canvasScaler.referenceResolution = new Vector2(1920f, 1080f);
			GameObject gameObject = new GameObject("Panel");
			gameObject.transform.SetParent(uiContainer.transform, worldPositionStays: false);
			RectTransform obj = gameObject.AddComponent<RectTransform>();
			obj.anchorMin = new Vector2(0.5f, 0.5f);
			obj.anchorMax = new Vector2(0.5f, 0.5f);
			obj.pivot = new Vector2(0.5f, 0.5f);
			obj.anchoredPosition = Vector2.zero;
			obj.sizeDelta = new Vector2(840f, 160f);
			gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);
			PeakText peakText = MenuAPI.CreateText("FFS Peak : INPUTS DISABLED");
			peakText.transform.SetParent(gameObject.transform, worldPositionStays: false);
			peakText.SetColor(Color.red);
			peakText.SetFontSize(32f);
			// The text is centred inside the panel rather than the whole canvas.
			peakText.AlignToParent(UIAlignment.MiddleCenter);
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogError("Error initializing InputDisabledUI: " + ex.Message + " \n " + ex.StackTrace);
		}
	}
}
