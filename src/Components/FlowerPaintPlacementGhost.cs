/*
 * Shows a placement preview for the flower paint brush: a ring at the brush radius that follows
 * the terrain, and, in remove mode, red vertical lines over each registered marker inside that
 * circle. Each frame an enabled preview reads the mouse wheel with Ctrl held (radius) or Shift
 * held (density, add brushes only). It copies the shared brush settings onto the brush and the
 * scaler, then redraws. A static count of registered ghosts and a remove-mode flag let
 * ShouldConsumeMouseWheel report from outside whether the wheel belongs to the brush. While a
 * ghost is enabled, placed markers have their placement colliders switched off, and they are
 * switched back on when it is disabled or destroyed.
 */
using System.Collections.Generic;
using FlowerPainter.Managers;
using UnityEngine;

namespace FlowerPainter.Components;

[RequireComponent(typeof(FlowerPaintBrush))]
public sealed class FlowerPaintPlacementGhost : MonoBehaviour
{
    /// <summary>
    /// Pool of preview lines that grows on demand and never shrinks; surplus lines are disabled
    /// rather than destroyed.
    /// </summary>
    private readonly List<LineRenderer> _removeLines = [];
    private FlowerPaintBrush? _brush;
    private LineRenderer? _ring;
    /// <summary>
    /// Radius last pushed to the scaler, so ApplyRuntimeBrushSettings can skip rescaling when the
    /// radius is unchanged.
    /// </summary>
    private float _lastAppliedRadius = -1f;
    private Material? _lineMaterial;
    /// <summary>
    /// Guards the static count so that repeated OnEnable, OnDisable and OnDestroy calls add or
    /// remove this ghost at most once.
    /// </summary>
    private bool _registeredAsActivePlacementGhost;
    private FlowerPaintGhostScaler? _scaler;
    private ZNetView? _znv;

    /// <summary>
    /// Number of ghosts currently registered, read by ShouldConsumeMouseWheel.
    /// </summary>
    private static int _activePlacementGhostCount;

    /// <summary>
    /// Whether the ghost registered last is a remove-mode brush, on which Shift does nothing.
    /// </summary>
    private static bool _activePlacementGhostRemoveMode;

    private void Awake()
    {
        _brush = GetComponent<FlowerPaintBrush>();
        _scaler = GetComponent<FlowerPaintGhostScaler>();
        _znv = GetComponent<ZNetView>();
        // With a valid ZNetView the object does not act as a preview, so the component disables
        // itself and builds no visuals.
        if (_znv != null && _znv.IsValid())
        {
            enabled = false;
            return;
        }

        FlowerPaintBrushSettings.EnsureInitialized();
        // Forced, so the scaler is applied once at startup whatever _lastAppliedRadius holds.
        ApplyRuntimeBrushSettings(true);
        var shader = Shader.Find("Sprites/Default");
        // Without this shader no material or ring is created, and Update then returns early on
        // every frame because _ring stays null.
        if (shader == null)
        {
            return;
        }

        _lineMaterial = new Material(shader);
        var ringObj = new GameObject("FP_RangeRing");
        ringObj.transform.SetParent(transform, false);
        _ring = ringObj.AddComponent<LineRenderer>();
        _ring.loop = true;
        _ring.useWorldSpace = true;
        _ring.widthMultiplier = 0.05f;
        _ring.material = _lineMaterial;
        // DrawRing reads this count back as its number of segments.
        _ring.positionCount = 48;
        _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _ring.receiveShadows = false;
        // Red for a remove brush and green otherwise; the colour is chosen only once, here.
        var col = _brush != null && _brush.RemoveMode ? new Color(1f, 0.2f, 0.2f, 0.9f) : new Color(0.2f, 1f, 0.2f, 0.9f);
        _ring.startColor = col;
        _ring.endColor = col;
    }

    private void OnEnable()
    {
        // Only preview copies register and hide the marker colliders.
        if (_znv == null || !_znv.IsValid())
        {
            RegisterActivePlacementGhost();
            SetPlacedMarkerColliders(false);
        }
    }

    private void OnDisable()
    {
        UnregisterActivePlacementGhost();
        if (_znv == null || !_znv.IsValid())
        {
            SetPlacedMarkerColliders(true);
        }
    }

    private void OnDestroy()
    {
        UnregisterActivePlacementGhost();
        if (_znv == null || !_znv.IsValid())
        {
            SetPlacedMarkerColliders(true);
        }

        if (_lineMaterial != null)
        {
            Destroy(_lineMaterial);
        }
    }

    private void Update()
    {
        if (_brush == null || _ring == null)
        {
            return;
        }

        if (_znv != null && _znv.IsValid())
        {
            _ring.enabled = false;
            ClearRemovePreview();
            enabled = false;
            return;
        }

        // Repeated every frame so that markers added to the registry after OnEnable also lose
        // their colliders.
        SetPlacedMarkerColliders(false);
        HandleBrushInput();
        // Not forced, so the scaler is touched only when the radius differs from the last applied
        // value.
        ApplyRuntimeBrushSettings(false);
        DrawRing();
        if (_brush.RemoveMode)
        {
            DrawRemovePreview();
        }
        else
        {
            ClearRemovePreview();
        }
    }

    private void HandleBrushInput()
    {
        // The wheel is ignored while the console or chat is taking input.
        if (Console.IsVisible())
        {
            return;
        }

        if (Chat.instance != null && Chat.instance.HasFocus())
        {
            return;
        }

        var wheel = Input.mouseScrollDelta.y;
        if (Mathf.Abs(wheel) < 0.001f)
        {
            return;
        }

        var ctrl = IsCtrlHeld();
        var shift = IsShiftHeld();
        // Ctrl takes priority over Shift, and Shift changes density only on add brushes.
        if (ctrl)
        {
            // The message appears only when the adjust call reports a change.
            if (FlowerPaintBrushSettings.AdjustRadius(wheel))
            {
                // Forced, so the scaler is reapplied immediately after a radius change.
                ApplyRuntimeBrushSettings(true);
                ShowSettingMessage("FlowerPainter radius: " + FlowerPaintBrushSettings.Radius.ToString("0.0") + " m");
            }
        }
        else if (shift && _brush != null && !_brush.RemoveMode)
        {
            if (FlowerPaintBrushSettings.AdjustDensity(wheel))
            {
                ApplyRuntimeBrushSettings(false);
                ShowSettingMessage("FlowerPainter density: x" + FlowerPaintBrushSettings.DensityMultiplier.ToString("0.00"));
            }
        }
    }

    internal static bool ShouldConsumeMouseWheel()
    {
        // Returns false when no preview ghost is registered.
        if (_activePlacementGhostCount <= 0)
        {
            return false;
        }

        if (Hud.IsPieceSelectionVisible())
        {
            return false;
        }

        if (Console.IsVisible())
        {
            return false;
        }

        if (Chat.instance != null && Chat.instance.HasFocus())
        {
            return false;
        }

        // The wheel counts as used only while Ctrl, or Shift outside remove mode, is held, matching
        // the keys HandleBrushInput reacts to.
        return IsCtrlHeld() || (IsShiftHeld() && !_activePlacementGhostRemoveMode);
    }

    private static bool IsCtrlHeld()
    {
        return ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false);
    }

    private static bool IsShiftHeld()
    {
        return ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
    }

    private void RegisterActivePlacementGhost()
    {
        if (_registeredAsActivePlacementGhost)
        {
            return;
        }

        _registeredAsActivePlacementGhost = true;
        _activePlacementGhostCount++;
        // Overwritten on each registration and left unchanged on unregister, so it always reflects
        // the most recently registered ghost.
        _activePlacementGhostRemoveMode = _brush != null && _brush.RemoveMode;
    }

    private void UnregisterActivePlacementGhost()
    {
        if (!_registeredAsActivePlacementGhost)
        {
            return;
        }

        _registeredAsActivePlacementGhost = false;
        // Clamped so the count cannot drop below zero.
        _activePlacementGhostCount = Mathf.Max(0, _activePlacementGhostCount - 1);
    }

    private void ApplyRuntimeBrushSettings(bool forceScale)
    {
        if (_brush == null)
        {
            return;
        }

        _brush.Radius = FlowerPaintBrushSettings.Radius;
        // Remove brushes keep their own density multiplier.
        if (!_brush.RemoveMode)
        {
            _brush.DensityMultiplier = FlowerPaintBrushSettings.DensityMultiplier;
        }

        if (_scaler == null)
        {
            return;
        }

        // Mathf.Approximately keeps tiny float differences from triggering a rescale.
        if (forceScale || !Mathf.Approximately(_lastAppliedRadius, _brush.Radius))
        {
            _lastAppliedRadius = _brush.Radius;
            _scaler.Radius = _brush.Radius;
            _scaler.Apply();
        }
    }

    private static void ShowSettingMessage(string text)
    {
        var player = Player.m_localPlayer;
        if (player != null)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }

    private static void SetPlacedMarkerColliders(bool enabledState)
    {
        // Null registry entries are skipped.
        for (var i = 0; i < FlowerPaintRegistry.All.Count; i++)
        {
            var marker = FlowerPaintRegistry.All[i];
            if (marker != null)
            {
                marker.SetPlacementColliderEnabled(enabledState);
            }
        }
    }

    private void DrawRing()
    {
        var segments = _ring!.positionCount;
        // The drawn radius is at least 0.5 m, so a very small brush still shows a visible ring;
        // the remove preview uses the raw radius.
        var r = Mathf.Max(0.5f, _brush!.Radius);
        for (var i = 0; i < segments; i++)
        {
            // For example, with 48 segments, i = 12 gives t = 0.25 and an angle of π/2, which puts
            // the point r metres along +z from the ghost.
            var t = (float)i / segments;
            var a = t * Mathf.PI * 2f;
            var planar = transform.position + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            // Each point is snapped to the terrain and lifted 0.05 along its normal; with no
            // terrain hit it keeps the ghost's height plus 0.05 up.
            if (Runtime.FlowerPaintSystem.TryGetTerrainPoint(planar, out var p, out var n))
            {
                _ring.SetPosition(i, p + n * 0.05f);
            }
            else
            {
                _ring.SetPosition(i, planar + Vector3.up * 0.05f);
            }
        }
    }

    private void DrawRemovePreview()
    {
        // Rebuilt on each call and holds the matching markers in registry order.
        var inRange = new List<FlowerPaintMarker>();
        var r = _brush!.Radius;
        var c = transform.position;
        for (var i = 0; i < FlowerPaintRegistry.All.Count; i++)
        {
            var marker = FlowerPaintRegistry.All[i];
            if (marker == null)
            {
                continue;
            }

            if (marker.OverlapsHorizontalCircle(c, r))
            {
                inRange.Add(marker);
            }
        }

        // The pool grows to match the number of markers; new lines are parented to the ghost, so
        // they are destroyed with it.
        while (_removeLines.Count < inRange.Count)
        {
            var lo = new GameObject("FP_RemovePreview");
            lo.transform.SetParent(transform, false);
            var lr = lo.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.widthMultiplier = 0.03f;
            lr.material = _lineMaterial;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.startColor = new Color(1f, 0.25f, 0.25f, 0.9f);
            lr.endColor = new Color(1f, 0.25f, 0.25f, 0.1f);
            _removeLines.Add(lr);
        }

        // Pool lines past the match count are hidden, and each shown line runs from 0.05 m to 1.2
        // m above the marker's ground point.
        for (var i = 0; i < _removeLines.Count; i++)
        {
            if (i >= inRange.Count)
            {
                _removeLines[i].enabled = false;
                continue;
            }

            var marker = inRange[i];
            if (!Runtime.FlowerPaintSystem.TryGetTerrainPoint(marker.transform.position, out var p, out _))
            {
                // Falls back to the marker's own position when the terrain lookup fails.
                p = marker.transform.position;
            }

            _removeLines[i].enabled = true;
            _removeLines[i].SetPosition(0, p + Vector3.up * 0.05f);
            _removeLines[i].SetPosition(1, p + Vector3.up * 1.2f);
        }
    }

    private void ClearRemovePreview()
    {
        for (var i = 0; i < _removeLines.Count; i++)
        {
            // Skips entries whose LineRenderer has been destroyed.
            if (_removeLines[i] != null)
            {
                _removeLines[i].enabled = false;
            }
        }
    }
}
