/*
 * Turns extra keyboard keys and gamepad chords into skill activations for one character and draws
 * their on-screen panel. Start caches the weapon state machine and the GenericSkill slots by skill
 * name. Update polls ExtraGamepad and then fires a pressed skill only for the local, living,
 * authoritative body with no pause menu or visible cursor. OnGUI draws an Impale charge bar and
 * one row per cached skill, stacked above the HUD health bar and buffs. Gamepad move index 4 is
 * skipped in both input and layout.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace Diavolo {
public sealed class ExtraInputs : MonoBehaviour {
  CharacterBody body;
  GenericSkill block, jump, epitaph, blood, barrage, counter, cancel, chop, smash, ultimate;
  EntityStateMachine weapon;
  GUIStyle moveStyle, cooldownStyle;
  void Start() {
    body = GetComponent<CharacterBody>();
    // A missing state machine or skill leaves its field null, and every later use checks for that
    // first.
    foreach (var esm in GetComponents<EntityStateMachine>()) if (esm.customName == "Weapon") weapon = esm;
    foreach (var skill in GetComponents<GenericSkill>()) {
      if (skill.skillName == "BLOCK") block = skill;
      if (skill.skillName == "JUMP") jump = skill;
      if (skill.skillName == "EPITAPH") epitaph = skill;
      if (skill.skillName == "BLOOD") blood = skill;
      if (skill.skillName == "BARRAGE") barrage = skill;
      if (skill.skillName == "COUNTER") counter = skill;
      if (skill.skillName == "CANCEL") cancel = skill;
      if (skill.skillName == "CHOP") chop = skill;
      if (skill.skillName == "SMASH") smash = skill;
      if (skill.skillName == "ULTIMATE") ultimate = skill;
    }
  }
  bool IsLocal() {
    foreach (var user in LocalUserManager.readOnlyLocalUsersList) if (user.cachedBody == body) return true;
    return false;
  }
  /// <summary>
  /// Returns false for bodies no local user controls, and blocks input while that user's pause
  /// screen is open or their cursor is shown.
  /// </summary>
  bool InputAllowed() {
    foreach (var user in LocalUserManager.readOnlyLocalUsersList) {
      if (user.cachedBody == body)
        return !user.pauseScreenController &&
               (!user.eventSystem || !user.eventSystem.isCursorVisible);
    }
    return false;
  }
  void Update() {
    // Polling before the gate keeps the gamepad's previous state current, so a button already down
    // when input resumes is not read as a fresh press.
    ExtraGamepad.PollFrame();

    if (!InputAllowed() || !Run.instance || !Application.isFocused || !IsLocal() ||
        !body || !body.hasEffectiveAuthority || !body.healthComponent.alive ||
        body.allSkillsDisabled || Time.timeScale == 0f ||
        (MPEventSystemManager.kbmEventSystem &&
         MPEventSystemManager.kbmEventSystem.isCursorVisible)) return;

    // Keyboard and gamepad each trigger a move on their own; gamepad indices 0–3 and 6–8 map to
    // these skills, while block and jump use their own pad settings.
    if (ExtraGamepad.KeyDown(Plugin.EpitaphKey.Value) || ExtraGamepad.Pressed(Plugin.GamepadMoves[0].Value))
      if (epitaph) epitaph.ExecuteIfReady();
    if (ExtraGamepad.KeyDown(Plugin.BloodKey.Value) || ExtraGamepad.Pressed(Plugin.GamepadMoves[1].Value))
      if (blood) blood.ExecuteIfReady();
    if (ExtraGamepad.KeyDown(Plugin.BarrageKey.Value) || ExtraGamepad.Pressed(Plugin.GamepadMoves[2].Value))
      if (barrage) barrage.ExecuteIfReady();
    if (ExtraGamepad.KeyDown(Plugin.CounterKey.Value) || ExtraGamepad.Pressed(Plugin.GamepadMoves[3].Value))
      if (counter) counter.ExecuteIfReady();
    if (ExtraGamepad.KeyDown(Plugin.ChopKey.Value) || ExtraGamepad.Pressed(Plugin.GamepadMoves[6].Value))
      if (chop) chop.ExecuteIfReady();
    if (ExtraGamepad.KeyDown(Plugin.GroundSmashKey.Value) || ExtraGamepad.Pressed(Plugin.GamepadMoves[7].Value))
      if (smash) smash.ExecuteIfReady();
    if (ExtraGamepad.KeyDown(Plugin.UltimateKey.Value) || ExtraGamepad.Pressed(Plugin.GamepadMoves[8].Value))
      if (ultimate) ultimate.ExecuteIfReady();
    if (ExtraGamepad.KeyDown(Plugin.BlockKey.Value) || ExtraGamepad.Pressed(Plugin.BlockPad.Value)) if (block)
      block.ExecuteIfReady();
    if (ExtraGamepad.KeyDown(Plugin.JumpKey.Value) || ExtraGamepad.Pressed(Plugin.JumpPad.Value)) if (jump)
      jump.ExecuteIfReady();

    // Cancel fires only while the weapon machine is in ImpaleImpact and that state reports
    // CanPuttsunCancel; in any other state the press is dropped.
    var impaleState = weapon ? weapon.state as ImpaleImpact : null;
    if (ExtraGamepad.KeyDown(Plugin.CancelKey.Value) || ExtraGamepad.Pressed(Plugin.GamepadMoves[5].Value))
      if (cancel && impaleState != null && impaleState.CanPuttsunCancel) cancel.ExecuteIfReady();
  }
  readonly List<RectTransform> buffRects = new List<RectTransform>();
  readonly Vector3[] healthCorners = new Vector3[4];
  Vector2 panelAnchor;
  void OnGUI() {
    if (!IsLocal() || !body || !body.hasEffectiveAuthority || !Run.instance) return;
    var state = weapon ? weapon.state as Impale : null;
    if (state != null && body.healthComponent.alive) {
      float f = state.ChargeFraction;
      // A 260-pixel bar centred at 65% of screen height with a 2 px inset, so a ChargeFraction of
      // 0.5 fills 128 px and reads "IMPALE  50%"; the fill turns orange at 1.
      var r = new Rect(Screen.width * .5f - 130f, Screen.height * .65f, 260f, 20f);
      Color old = GUI.color;
      GUI.color = new Color(.08f, .02f, .025f, .9f); GUI.DrawTexture(r, Texture2D.whiteTexture);
      GUI.color = f >= 1 ? new Color(1f, .65f, .15f) : new Color(.7f, .04f, .08f);
      GUI.DrawTexture(new Rect(r.x + 2, r.y + 2, (r.width - 4) * f, r.height - 4),
                      Texture2D.whiteTexture);
      GUI.color = old;
      GUI.Label(new Rect(r.x, r.y - 25f, 320f, 24f),
                f >= 1 ? "IMPALE — FULLY CHARGED" : "IMPALE  " + Mathf.FloorToInt(f * 100) + "%");
    }
    // The anchor must be set before the Draw calls read it; row numbers are GamepadMoves indices,
    // with 9 and 10 standing for block and jump.
    panelAnchor = FindPanelAnchor();
    Draw(epitaph, Plugin.EpitaphKey.Value, 0); Draw(blood, Plugin.BloodKey.Value, 1); Draw(barrage, Plugin.BarrageKey.Value, 2);
    Draw(counter, Plugin.CounterKey.Value, 3); Draw(cancel, Plugin.CancelKey.Value, 5); Draw(chop, Plugin.ChopKey.Value, 6);
    Draw(smash, Plugin.GroundSmashKey.Value, 7); Draw(ultimate, Plugin.UltimateKey.Value, 8); Draw(block, Plugin.BlockKey.Value, 9);
    Draw(jump, Plugin.JumpKey.Value, 10);
    var temporal = GetComponent<TemporalController>();
    // Sits 26 px above the top skill row, which is 340 scaled pixels above the anchor.
    if (temporal && temporal.Erasing) GUI.Label(new Rect(panelAnchor.x, panelAnchor.y -
      340f * Mathf.Clamp(Screen.height / 1080f, .7f, 1.5f) - 26f, 420f, 25f),
      "TIME ERASED — " + Plugin.EpitaphKey.Value + ": lock fate / attack: resolve");
  }
  /// <summary>
  /// Returns the GUI point the skill rows stack upward from. By default it is near the bottom-left;
  /// when this body's HUD is found, it is just above the highest of the health bar and its active
  /// buff icons. Scale is screen height over 1080, clamped to 0.7–1.5, so 720p gives 0.7.
  /// </summary>
  Vector2 FindPanelAnchor() {
    float scale = Mathf.Clamp(Screen.height / 1080f, .7f, 1.5f);
    var anchor = new Vector2(20f * scale, Screen.height - 100f * scale);
    foreach (var hud in HUD.readOnlyInstanceList) {
      if (!hud || hud.targetBodyObject != gameObject || !hud.healthBar) continue;

      var healthTransform = hud.healthBar.transform as RectTransform;
      if (!healthTransform) continue;
      var canvas = healthTransform.GetComponentInParent<Canvas>();
      // RectTransformUtility takes a null camera for overlay canvases and the canvas camera
      // otherwise.
      Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ?
        canvas.worldCamera : null;
      healthTransform.GetWorldCorners(healthCorners);
      float minX = float.PositiveInfinity, topY = float.NegativeInfinity;
      foreach (var corner in healthCorners) {
        var screen = RectTransformUtility.WorldToScreenPoint(camera, corner);
        minX = Mathf.Min(minX, screen.x);
        topY = Mathf.Max(topY, screen.y);
      }

      float top = topY;
      if (hud.buffDisplay) {
        hud.buffDisplay.GetComponentsInChildren(false, buffRects);
        foreach (var rect in buffRects) {
          rect.GetWorldCorners(healthCorners);
          foreach (var corner in healthCorners)
            top = Mathf.Max(top, RectTransformUtility.WorldToScreenPoint(camera, corner).y);
        }
      }

      // Screen points count up from the bottom and IMGUI counts down from the top, so the highest
      // HUD edge is flipped with Screen.height, and the panel starts 54 scaled pixels above it.
      anchor = new Vector2(16f * scale, Screen.height - top - 54f * scale);
      break;
    }
    // Keeps the top row, 340 scaled pixels above the anchor, at least 28 px below the top of the
    // screen.
    anchor.y = Mathf.Max(340f * scale + 28f, anchor.y);
    return anchor;
  }
  /// <summary>
  /// The icon is greyed while the skill has no stock, and the cooldown is rounded up, so 2.1 s
  /// remaining shows "3s".
  /// </summary>
  void Draw(GenericSkill skill, KeyCode key, int row) {
    if (!skill) return;
    float scale = Mathf.Clamp(Screen.height / 1080f, .7f, 1.5f);
    const float rowHeight = 34f;
    // Row 4 is never drawn, so the rows after it shift up one: rows 0–3 and 5–10 fill slots 0–9,
    // and at scale 1 slot 0 sits 340 px and slot 9 sits 34 px above the anchor.
    int rendered = row > 4 ? row - 1 : row;
    float y = panelAnchor.y - (10 - rendered) * rowHeight * scale;
    float x = panelAnchor.x; Rect panel = new Rect(x, y, 330f * scale, 32f * scale);
    Color old = GUI.color;
    GUI.color = new Color(.055f, .015f, .025f, .82f); GUI.DrawTexture(panel, Texture2D.whiteTexture);
    GUI.color = skill.stock > 0 ? Color.white : new Color(.5f, .5f, .5f, .85f);
    if (skill.icon) GUI.DrawTexture(new Rect(x + 3f * scale, y + 2f * scale, 28f * scale, 28f *
                                              scale), skill.icon.texture, ScaleMode.ScaleToFit);
    GUI.color = old;
    // Styles are built lazily here because GUI.skin can only be read inside OnGUI; the font size
    // is reset on each call because scale follows screen height.
    if (moveStyle == null) {
      moveStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
      cooldownStyle = new GUIStyle(moveStyle) { alignment = TextAnchor.MiddleRight };
    }
    moveStyle.fontSize = Mathf.RoundToInt(14f * scale);
    ushort padButton = row == 10 ? Plugin.JumpPad.Value : row == 9 ? Plugin.BlockPad.Value :
      Plugin.GamepadMoves[row].Value;
    string moveLabel = Language.GetString(skill.skillNameToken).Replace("King Crimson: ", "");
    // Shows the pad chord if the controller was used in the last 10 s and this move has a binding;
    // otherwise it shows the keyboard key name.
    GUI.Label(new Rect(x + 38f * scale, y, 231f * scale, 32f * scale),
              (ExtraGamepad.RecentlyUsed && padButton != 0
                 ? ExtraGamepad.Label(padButton) : key.ToString()) + "  " +
              moveLabel,
              moveStyle);
    cooldownStyle.fontSize = moveStyle.fontSize;
    cooldownStyle.normal.textColor = skill.stock>0 ? new Color(.85f,.9f,.85f) : new Color(1f,.45f,.45f);
    GUI.Label(new Rect(x + 270f * scale, y, 52f * scale, 32f * scale),
              skill.stock > 0 ? "READY" : Mathf.CeilToInt(skill.cooldownRemaining) + "s",
              cooldownStyle);
  }
}
}
