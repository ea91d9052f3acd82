/*
 * Drives one client's per-frame camera and HUD for the level, and builds its procedural scenery.
 * LateUpdate picks a camera pose from the stage and the elapsed Age: a scripted crane shot in
 * stage 0, chase views of a rail car in stages 4 and 5, and a finale hook in stage 6. It then
 * writes that pose to eye and animates the cuffs. OnGUI draws the screen texture full-screen and
 * layers stage-specific HUD on top, sending all text through Say, which scales it to the safe
 * area. Skyline and Transit build towers, signs, stars, rain and flyover carts, and record the
 * moving pieces in signs, traffic and rain.
 */
using System;
using UnityEngine;

namespace JalbeVex;

internal sealed partial class Session : MonoBehaviour
{
    /// <summary>
    /// Starts from the main camera's current pose with a 74° field of view, so any stage no branch
    /// handles leaves the view unchanged; the branches overwrite pos, rot and fov before they are
    /// applied to eye.
    /// </summary>
    private void LateUpdate()
    {
        if (!prepared || !running || !me || stage < 0) return;
        MatchScreen();
        float age = Mathf.Max(0f, Age);
        Vector3 sky = Plan.Origin;
        Vector3 keepCamera = GameDirector.instance.MainCamera.transform.position;
        Quaternion keepRotation = GameDirector.instance.MainCamera.transform.rotation;
        Vector3 pos = keepCamera;
        Quaternion rot = keepRotation;
        float fov = 74f;

        // Keeps the player's aim pinned to identity for all of stage 0, so mouse input made during
        // the intro does not carry over.
        if (stage == 0 && CameraAim.Instance) CameraAim.Instance.SetPlayerAim(Quaternion.identity, true);
        if (stage == 0 && age < 16.96f)
        {
            Vector3 face = alranix.position + Vector3.up * 1.32f;
            if (age < 4.9f)
            {
                // At age 0 staff is 1, so the camera sits at Origin+(-8, 61.08, -10.85) with fov
                // 67. At age 4.9 staff and the sine term are 0, giving Origin+(0, 1.08, -0.85) and
                // fov 58, which is exactly where the else branch starts at drift = slow = 0, so
                // there is no cut. At age 2.45 staff ≈ 0.35 and fov is 86.5.
                float pull = Mathf.Clamp01(age / 4.9f), rail = Mathf.SmoothStep(0f, 1f, pull), staff = Mathf.Pow(1f - rail, 1.51f);
                pos = sky + Ink.V(-8f * staff + Mathf.Sin(pull * Mathf.PI) * 3f, 1.08f + 60f * staff, -0.85f - 10f * staff);
                // The look target slides from a far point toward Origin over the first 2.7 s, then
                // toward the face from 2.22 s. The roll swings with a sine and dies out as (1 -
                // pull) reaches 0.
                rot = Quaternion.LookRotation(Vector3.Lerp(Vector3.Lerp(sky + Ink.V(0f, 22f, 55f), sky + Ink.V(0f, 1f, 0f), Mathf.SmoothStep(0f, 1f, age / 2.7f)), face, Mathf.SmoothStep(0f, 1f, (age - 2.22f) / 2.68f)) - pos) * Quaternion.Euler(0f, 0f, 18f * Mathf.Sin(pull * Mathf.PI * 1.6f) * (1f - pull));
                fov = 67f + 24f * Mathf.Sin(pull * Mathf.PI) - 9f * rail;
            }
            else
            {
                // Each weight is 0 before its window and 1 after it: drift spans 4.9–8.6 s, slow
                // spans 8.6–11.4 s and breath spans 14–17 s.
                float breath = Mathf.SmoothStep(0f, 1f, (age - 14f) / 3f), drift = Mathf.SmoothStep(0f, 1f, (age - 4.9f) / 3.7f), slow = Mathf.SmoothStep(0f, 1f, (age - 8.6f) / 2.8f);
                // pos still holds the player's camera position here, so breath hands the shot back
                // to the player's own view; fov lerps to the default 74, so ending this branch at
                // 16.96 s causes no jump.
                pos = Vector3.Lerp(sky + Ink.V(Mathf.Sin(drift * Mathf.PI) * .74f - slow * .19f, 1.08f + .29f * drift + .15f * slow, -.85f + 1.79f * drift - 1.15f * slow), pos, breath);
                rot = Quaternion.Slerp(Quaternion.LookRotation(face - pos), rot, breath);
                fov = Mathf.Lerp(58f - 11f * drift + 17f * slow, 74f, breath);
            }
        }
        else if (Spectating && (stage == 4 || stage == 5))
        {
            if (stage == 4 && watch != null)
            {
                // Places the camera 3.75 units behind the watched car along its heading, looking
                // at the track 3 units ahead in that car's lane.
                float depth = DistanceOnLine(watch);
                Vector3 car = Passenger(watch) + Vector3.up * 2.36f;
                Vector3 back = -(Heading(watch, depth) * Vector3.forward);
                pos = car + back * 3.75f;
                rot = Quaternion.LookRotation(Plan.Origin + map.Track(depth + 3f, watch.Lane(depth + 3f)) + Vector3.up * 0.7f - pos);
            }
            else if (live.Count > 0)
            {
                // When no car is watched, the camera falls back to a fixed over-the-shoulder
                // offset on the first live player.
                Vector3 target = live[0].transform.position + Vector3.up;
                pos = target + Ink.V(3f, 3f, -5f);
                rot = Quaternion.LookRotation(target - pos);
            }
        }
        else if (stage == 4 && local != null)
        {
            float depth = DistanceOnLine(local);
            // 354 is the end of the line; past it the default player camera is used again.
            if (depth < Plan.Run)
            {
                // phase is 0 at depth = -Ride, 0.5 at depth = -Ride/2 and 1 from depth 0 on, so
                // during the countdown the view glides from the player camera into the seat view.
                // The heading is sampled at depth 0 or later.
                float phase = Mathf.Min(1f, Mathf.Max(0f, (depth + Ride) / Ride));
                Vector3 hold = Passenger(local);
                Quaternion look = Heading(local, Mathf.Max(0f, depth));
                Vector3 third = hold + Vector3.up * 1.11f + look * Ink.V(0f, .17f, .24f);
                pos = Vector3.Lerp(pos, third, phase);
                rot = Quaternion.Slerp(rot, look * Quaternion.Euler(6f, 0f, 0f), phase);
                fov += 8f * phase;
            }
        }
        if (stage == 6) FinaleCamera(age, ref pos, ref rot, ref fov);
        eye.transform.SetPositionAndRotation(pos, rot);
        eye.fieldOfView = fov;
        // The cuffs appear at 10 s and scale up over about 1.96 s. From 14 s they sink 0.25 units
        // over about 1.82 s, and outside stage 0 they stay hidden.
        cuffs.gameObject.SetActive(stage == 0 && age >= 10f);
        cuffs.localScale = Vector3.one * (stage == 0 ? Mathf.SmoothStep(0f, 1f, (age - 10f) * 0.51f) : 1f);
        cuffs.localPosition = Vector3.down * (stage == 0 ? Mathf.Clamp01((age - 14f) * 0.55f) * 0.25f : 0f);
        if (stage == 6) Dissolve(age); else Weather();
        Mix();
    }
    /// <summary>
    /// Tints the white texture for the fill and then resets GUI.color, so later GUI calls are not
    /// tinted.
    /// </summary>
    private static void Panel(Rect r, Color color){GUI.color = color; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = Color.white;}
    /// <summary>
    /// x, y, w and h are fractions of a layout box inside the safe area, and size is a font size at
    /// a 1360×900 reference.
    /// </summary>
    private void Say(string s, float x, float y, float w, float h, float size, Color c, TextAnchor align = TextAnchor.MiddleCenter)
    {
        // The style is created once and reused; font, colour and alignment are overwritten on
        // every call, so callers never share stale settings.
        text ??= new GUIStyle(GUI.skin.label){wordWrap=true, font=font};
        text.font = font; text.normal.textColor = c; text.alignment = align;
        // Caps the layout width at 2.08 × the safe height and centres it. On a 3440×1440 screen
        // the width is 2995.2 and left is 222.4.
        Rect safe=Screen.safeArea; float width=Mathf.Min(safe.width,2.08f*safe.height);
        // Screen.safeArea counts y from the bottom while GUI counts y down from the top, so bottom
        // is the top margin in GUI space. On a full 1920×1080 screen fit is 1.2, so a size of 20
        // becomes 24 px.
        float left=safe.x+(safe.width-width)*.5f,bottom=Screen.height-safe.yMax,fit=Mathf.Min(safe.height/900f,width/1360f);
        text.fontSize = Mathf.Max(11,Mathf.RoundToInt(size*fit));
        Rect r = new(left+x*width,bottom+y*safe.height,w*width,h*safe.height);
        // Narrow boxes, such as the distance marker, take x as a fraction of the full screen width
        // so it matches viewport coordinates, clamped to stay inside the safe area.
        if(w<.16f){r.width=Mathf.Max(r.width,w*Screen.width);r.x=Mathf.Clamp(Screen.width*x,safe.x,safe.xMax-r.width);}
        var box=new GUIContent(s); float heightNeeded=text.CalcHeight(box,r.width);
        // Shrinks the font one step at a time down to 11 until the text fits its box.
        while(heightNeeded>r.height+1f&&text.fontSize>11){text.fontSize--;heightNeeded=text.CalcHeight(box,r.width);}
        // If the text still overflows at size 11, the box grows evenly above and below its
        // original centre.
        if(heightNeeded>r.height){r.y -= .5f*(heightNeeded-r.height);r.height=heightNeeded;}
        // Draws a shadow copy 2 px lower at 84% of the text's alpha before the real label.
        text.normal.textColor = Ink.Alpha(Color.black, c.a*.84f); r.y+=2; GUI.Label(r, s, text); r.y-=2;
        text.normal.textColor=c; GUI.Label(r,s,text);
    }
    /// <summary>
    /// Lines use the form "SPEAKER    /    text", so OnGUI can split off the speaker.
    /// </summary>
    private string Dialogue(float t)
    {
        // Uses the same meeting test as OnGUI; the line changes once the local player's id is in
        // tokens.
        if (stage == 1 && seen && Vector3.Distance(me.transform.position, sister.position) < 4f)
            return tokens.Contains(Id(me))
                ? "MIRA    /    I'll signal before each barrier. Don't miss."
                : "MIRA    /    Tell Iona I waited for her. Take my ticket.";
        // Stage 0 timeline: silence until 4.9 s during the crane shot, then scan lines to 10.8 s,
        // the armour line to 14 s, and the welcome line after that.
        if (stage != 0) return dialogue[stage]; if (t < 4.9f) return ""; if (t < 7.7f) return "ALRANIX    /    Hold still. Let me see if you're all here.";
        if (t < 10.8f) return "IDENTITY SCAN    /    NO CITY RECORD";
        return t < 14f ? "ALRANIX    /    Arms out. This shell will get you past the gate." : "ARMOUR ONLINE    /    WELCOME TO MERIDIAN";
    }
    private void RailHud()
    {
        if (local == null) return;
        float depth = DistanceOnLine(local);
        // A negative depth means the cars have not left yet. The countdown assumes 9.4 units per
        // second, so depth -20 shows ceil(2.13) = 3.
        if (depth < 0f)
        {
            Say("One hit is fatal. Jump over amber.", .24f, .75f, .52f, .045f, 18, Ink.Honey);
            Say("DEPARTING     " + Mathf.CeilToInt(-depth / Plan.Speed), .28f, .68f, .44f, .05f, 19, Ink.Ice);
            return;
        }
        if (depth >= Plan.Run) { Say("Waiting for the last cart", .25f, .69f, .50f, .05f, 18, Ink.White); return; }
        Say("CAR " + (local.order + 1) + "     /     " + Mathf.CeilToInt(Plan.Run - depth) + " m", .042f, .046f, .36f, .049f, 19, Ink.White, TextAnchor.MiddleLeft);
        if (tokens.Contains(local.actor)) Say("17A    /    Ticket", .04f, .097f, .28f, .04f, 15, Ink.Iris, TextAnchor.MiddleLeft);
        Say(local.cleared + " / " + Plan.Obstacles.Length + "   CLEARED", .64f, .04f, .32f, .05f, 19, Ink.Honey, TextAnchor.MiddleRight);
        int t = Hazard(local);
        // Hazard returns -1 when no barrier is ahead, and 999 then suppresses both JUMP and Get
        // ready. remain is in seconds at 9.4 units per second, and ticket holders get 0.32 s more
        // warning.
        float remain = t < 0 ? 999f : (Plan.Obstacles[t] - depth) / Plan.Speed, gap = local.lead + (tokens.Contains(local.actor) ? .32f : 0f);
        bool fork = false;
        // Flags a fork when any of the three lies less than 20 units ahead.
        for (int i=0;i<3;i++) if (Plan.Fork(i) > depth && Plan.Fork(i)-depth<20f) fork=true;
        // The first match wins. For a barrier at 100 and depth 93, remain is 0.745, so JUMP shows.
        // At depth 90, remain is 1.06; with lead 0.9 and a ticket, gap is 1.22, so Get ready
        // shows. While the car is airborne above 0.05 no prompt shows.
        string prompt = Time.time < hitUntil ? "BARRIER HIT" : Time.time < goodUntil ? "CLEAR" : JumpHeight(local) > .05f ? "" : remain < .83f ? "JUMP" : remain < gap ? "Get ready" : fork ? "Jump for the gold line" : depth < 10f ? "One hit is fatal. Jump over amber." : "";
        if (prompt.Length > 0) Say(prompt, .2f, .73f, .60f, .055f, 24f, remain < .83f || fork ? Ink.Honey : Ink.White);
    }

    private void OnGUI()
    {
        // Drawing only on Repaint runs the GUI once per frame and ignores input events.
        if (leaving || !Portal.Active || Paused || Event.current.type != EventType.Repaint) return;
        int width = Screen.width, height = Screen.height;
        Rect all = new(0, 0, width, height);
        GUI.depth = 100;
        // Shows a loading card until setup finishes, which includes the stretch of stage 0 before
        // Age turns positive.
        if (!prepared || !running || stage < 0 || (stage == 0 && Age < 0f))
        {
            Panel(all, Ink.Coal);
            if (!font) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Say("E M P R E S S     /     C Y B E R   C I T Y", .1f, .39f, .8f, .1f, 32, Ink.White);
            Say("SYNCING", .1f, .51f, .8f, .06f, 16, Ink.Ice);
            return;
        }
        GUI.DrawTexture(all, screen, ScaleMode.StretchToFill, false);
        float age = Mathf.Max(0f, Age);
        // The handoff notice is timed on unscaled time, while the hit and clear flashes use
        // Time.time.
        if (Time.unscaledTime < handoffUntil)
            Say(authority ? "You are hosting" : "Host changed", .34f, .045f, .32f, .044f, 17, Ink.Ice);
        if (stage == 6)
        {
            // The reward fades in as the eased argument goes from 0 to 1 between 6.7 and 7.5 s;
            // black covers the screen as its argument runs from 9.1 to 10 s.
            float reveal = Plan.Ease((age - 6.7f) / .8f); if (reveal > 0f) Say("+$20,000    /    Crew reward", .18f, .77f, .64f, .08f, 25, Ink.Alpha(Ink.Honey, reveal));
            if (age > 9.1f) Panel(all, Ink.Alpha(Color.black, Plan.Ease((age - 9.1f) / .9f)));
            return;
        }
        else if (Spectating)
        {
            // With no live players, the screen dims and the label switches to SIGNAL LOST.
            if (live.Count == 0) Panel(all, Ink.Alpha(Ink.Night, .76f));
            string action = Time.time < hitUntil ? "BARRIER HIT" : live.Count == 0 ? "SIGNAL LOST" : stage == 4 && watch != null ? "SPECTATING    /    CAR " + (watch.order + 1) : "SPECTATING";
            Say(action, .25f, .8f, .50f, .06f, 20, live.Count == 0 ? Ink.Ember : Ink.White);
            return;
        }
        else if (stage == 0)
        {
            // The letterbox bars stay at 8.8% of the height until 15 s and close by 17 s; at age
            // 16 they are 4.4%.
            float bar = .088f * Mathf.Clamp01((17f - age) / 2f);
            Panel(new Rect(0, 0, width, bar * height), Color.black); Panel(new Rect(0, height * (1f - bar), width, bar * height), Color.black);
            // Fades in from Night over the first 0.66 s.
            if (age < .66f) Panel(all, Ink.Alpha(Ink.Night, Mathf.Clamp01(1f - age / .66f)));
            if (age > 7f && age < 13f)
            {
                for (int i = 0; i < 12; i++)
                    Panel(new Rect(0, height * (.12f + .65f * Mathf.SmoothStep(0f, 1f, (age - 7f) / 6f) - i * .002f), width, Mathf.Max(1f, height * .001f)), Ink.Alpha(Ink.Ice, .39f - i * .032f));
                // The scan percentage reaches 100 at 12 s and holds until 13 s.
                Say("ID    /    " + Mathf.RoundToInt(Mathf.Clamp01((age - 7f) * .2f) * 100f) + " %", .72f, .56f, .19f, .08f, 22, Ink.Ice);
            }
        }
        else if (stage == 4) { RailHud(); if (Time.time < hitUntil) Panel(all, Ink.Alpha(Ink.Ember, (hitUntil - Time.time) * .39f)); return; }
        else if (riding) { Say("SKYLINE EXPRESS", .26f, .72f, .48f, .054f, 20, Ink.Ice); return; }
        else
        {
            Say(goals[stage], .04f, .05f, .46f, .06f, 21f, Ink.White, TextAnchor.MiddleLeft);
            Vector3 point = map.Point(stage); float range = Vector3.Distance(me.transform.position, point);
            // Priority runs: Mira's ticket, then the stage 3 boarding prompt within 6 units, then
            // the pickup for stages 1, 2 and others within 3.1 units.
            string action = AtMira ? "[ E ]   Take Mira's ticket" : stage == 3 && range < 6f ? Together ? "[ E ]   Depart" : Aboard + " / " + live.Count + "   aboard" : stage != 3 && range < 3.1f ? stage == 1 ? "[ E ]   Take Iona's pass" : stage == 2 ? "[ E ]   Present pass" : "[ E ]   Take the Data Star" : null;
            if (action != null) Say(action, .23f, .69f, .54f, .055f, 20, AtMira ? Ink.Iris : Ink.Ice);
            else
            {
                // A point behind the camera (z ≤ 0) projects mirrored, so it is pinned to the
                // opposite edge at mid-height; otherwise it is clamped inside the margins.
                Vector3 view = eye.WorldToViewportPoint(point + Vector3.up * 2.61f); float x = view.z > 0 ? Mathf.Clamp(view.x, .065f, .935f) : view.x > .5f ? .065f : .935f, y = view.z > 0 ? Mathf.Clamp(1f - view.y, .18f, .63f) : .5f;
                // An arrow is added when the marker is pinned to an edge, and x - .06 centres the
                // 0.12-wide box on the point.
                Say((x <= .066f ? "<  " : "") + Mathf.CeilToInt(range) + " m" + (x >= .934f ? "  >" : ""), x - .06f, y - .023f, .12f, .046f, 18, Ink.Ice);
            }
        }
        bool meeting = stage == 1 && seen && Vector3.Distance(me.transform.position, sister.position) < 4f;
        if (age < 9f || stage == 0 || meeting)
        {
            string content = Dialogue(age);
            int split = content.IndexOf("    /    ", StringComparison.Ordinal);
            // Outside the intro and the meeting, subtitles fade in over 1/3 s and fade out during
            // the last second before 9 s; at age 8.5 strength is 0.5.
            float strength = stage == 0 || meeting ? 1f : Mathf.Clamp01(age * 3f) * Mathf.Clamp01(9f - age);
            if (split > 0)
            {
                Say(content.Substring(0, split), .18f, .792f, .64f, .038f, 15, Ink.Alpha(Ink.Ice, strength));
                // 9 is the length of the separator.
                content = content.Substring(split + 9);
            }
            Say(content, .13f, .829f, .74f, .083f, 22, Ink.Alpha(Ink.White, strength));
        }
    }
    private void Skyline()
    {
        Color[] glazing = [Ink.Ice, Ink.Honey, Ink.Iris, Ink.C(0x51B5FF), Ink.C(0xFF5255), Ink.C(0x74FFF1)];
        // Nine columns from -4 to 4, with a ring every 26 units of z and four extra rings past
        // each end of the map.
        for (int side = -4; side <= 4; side++) for (int ring = -4; ring < map.End / 26 + 5; ring++)
        {
            float z = ring * 26 + R(-3, 3), x = Mathf.Sign(side) * (Mathf.Abs(side) * 24 + 6) + R(-3, 3);
            // The centre column is left empty over the track span, so towers stand there only
            // before the start or after the end.
            if (side == 0 && z > -28 && z < map.End + 33) continue;
            // Side ±1 lands near x = ±39 and side ±2 near ±64, each with jitter.
            if (side == 0) x = 0; if (side != 0) x += Mathf.Sign(side) * (side is 1 or -1 ? 9 : 10);
            Vector3 at = Ink.V(x, 0, z); float width = R(12, 21), depth = R(13, 21), top = R(22, 148);
            // Towers beside the track are shorter, with every third ring raised by half.
            if (Mathf.Abs(side) == 1) { top = R(14, 88); if (ring % 3 == 0) top *= 1.5f; }
            Color accent = glazing[dice.Next(glazing.Length)];
            // Mist fades distant towers: side ±4 mixes 57% mist into each colour.
            float distance = Mathf.Clamp01((Mathf.Abs(side) - 1) * .19f);
            Color shell = Color.Lerp(Ink.Shade(Ink.Glass, R(.28f, .8f)), Ink.Mist, distance), slab = Color.Lerp(Ink.Coal, Ink.Mist, distance), lit = Color.Lerp(accent, Ink.Mist, distance);
            Loom tower = new(), skin = new();
            int levels = dice.Next(2, 5); float low = -50;
            for (int i = 0; i < levels; i++)
            {
                // Tiers run from y = -50 up to top, and the last tier ends exactly at top.
                float high = i == levels - 1 ? top : Mathf.Lerp(-50, top, (i + 1f) / levels), stack = high - low;
                Vector3 center = Ink.V(0, low + stack * .5f, 0);
                tower.Box(center, Ink.V(width, stack, depth), shell); tower.Box(Ink.V(0, high - .4f, 0), Ink.V(width + .52f, .76f, depth + .52f), slab); tower.Box(Ink.V(0, high - .84f, 0), Ink.V(width + .23f, .09f, depth + .23f), lit);
                for (int cheek = -1; cheek <= 1; cheek += 2) { tower.Box(center + Ink.V(width * .5f * cheek, 0, 0), Ink.V(.3f, stack, depth * .7f), slab); tower.Box(center + Ink.V(width * .45f * cheek, 0, -depth * .5f), Ink.V(.24f, stack, .4f), lit);
                    // Columns and windows go on both faces of centre towers, but only on the
                    // track-facing face of side towers; for side > 0 that is cheek -1.
                    if (side == 0 || cheek != Mathf.Sign(side))
                    {
                        float column = (width * .5f + .18f) * cheek;
                        for (int lane = 0; lane < 3; lane++) { float along = (lane - 1) * depth * .31f; tower.Box(center + Ink.V(column, 0, along), Ink.V(.5f, stack, .55f), shell); if (lane == 1 || ring % 2 == 0) tower.Box(center + Ink.V(column + .27f * cheek, 0, along), Ink.V(.055f, stack, .12f), lit); }
                        // Windows appear only for |side| ≤ 2. A bar is skipped when dice.Next(4)
                        // is 0, and a bar is Honey when dice.Next(9) is 0.
                        if (Mathf.Abs(side) <= 2) for (float level = low + 1f; level < high - 1f; level += 1.63f) for (int bar = 0; bar < 10; bar++) { if (dice.Next(4) == 0) continue; float across = depth * (bar - 4.5f) * .09f; Color b = Ink.Shade(dice.Next(9) == 0 ? Ink.Honey : lit, R(.14f, .86f)); skin.Box(Ink.V(column, level, across), Ink.V(.075f, .58f, depth * .062f), b); if (bar % 2 == 0) skin.Box(Ink.V(width * (bar - 4.5f) * .087f, level, depth * .5f * cheek), Ink.V(width * .135f, .54f, .065f), b); }
                    }
                }
                if (Mathf.Abs(side) <= 2) for (int cheek=-1; cheek<=1; cheek+=2) for (int bridge=0; bridge<5; bridge++) { Vector3 from=Ink.V((bridge-2)*1.03f,low,depth*.5f*cheek+.105f*cheek), mid=from+Vector3.up*R(.25f,.78f)*stack, peak=mid+Ink.V(cheek*1.78f,1.78f,0); skin.Bar(from,mid,.062f,lit); skin.Bar(mid,peak,.062f,lit); skin.Bar(peak,Ink.V(peak.x,high,peak.z),.062f,lit); skin.Box(peak,Vector3.one*.27f,Ink.White); }
                // Each tier is narrower than the one below and starts at that tier's top.
                width *= R(.69f, .96f); depth *= R(.74f, .96f); low = high;
            }
            // The ring on an inner tower is capped at 9 units wide.
            float cap = R(2, 22); tower.Hull(Ink.V(0, top + cap / 2, 0), Ink.V(width, cap, depth), .22f, shell); tower.Box(Ink.V(0, top + cap, 0), Ink.V(.15f, 13, .15f), lit); tower.Arc(Ink.V(0, top + cap * .36f, 0), Mathf.Abs(side) == 1 ? Mathf.Min(width * .86f, 9f) : width * .86f, .15f, lit, 0, 360, false);
            // Windows go into a separate Facade object, shown within 94 units, made only if any were added.
            Put(tower, "Spire", at); if (skin.Count > 0) Put(skin, "Facade", at, range: 94);
            if (Mathf.Abs(side) == 1 && ring % 2 == 0 && z > map.A && z < map.End - 30)
            {
                Vector3 gap = Ink.V(-Mathf.Sign(side) * 11.8f, Mathf.Min(16, top * .48f), 0) + at;
                // continue skips only the sign; the tower has already been placed.
                if (Mathf.Abs(gap.x) < 23 || NearPanel(gap, 7)) continue;
                Loom sign = new(); sign.Box(Vector3.zero, Ink.V(.32f, 10, 5), Ink.Night);
                for (int i = 0; i < 24; i++) sign.Box(Ink.V(-.19f * Mathf.Sign(side), -4.7f + i * .41f, 0), Ink.V(.05f, .07f, 4.6f), Ink.Shade(accent, .5f));
                Transform panel = Put(sign, "Signal", gap);
                // The panel is stored with two random values drawn here.
                signs.Add((panel, R(.6f, 1.25f), R(0, 4)));
                Transform mark = Node("Logotype", Ink.V(-Mathf.Sign(side) * .38f, 0, 0), panel); mark.localRotation = Quaternion.Euler(0, Mathf.Sign(side) * 90, 0);
                Loom rail = new(); rail.Arc(Vector3.zero, 1.94f, .14f, accent, 0, 306, true, 48);
                for (int i = 0; i < 3; i++) rail.Box(Ink.V(0, .52f * i - .52f, 0), Ink.V(2.1f - .32f * i, .18f, .18f), Ink.White, Quaternion.Euler(0, 0, -30)); Put(rail, "Seal", Vector3.zero, mark);
                Label(new[] { "OSIRIS", "VANTA", "LUMA", "RELAY", "LYRA" }[dice.Next(5)], Ink.V(0, -3, -.12f), .68f, Ink.White, 0, mark);
            }
        }
        Loom stars = new(); for (int i = 0; i < 3200; i++) stars.Box(Ink.V(R(-114, 114), R(40, 163), R(-64, map.End + 90)), Vector3.one * R(.035f, .145f), Ink.Shade(Ink.White, R(.18f, 1f))); for (int i = 0; i < 9; i++) { Vector3 orbit = Ink.V(-74, 111, 174 + i * .83f); stars.Arc(orbit, 49f + i * .2f, .55f, i % 2 == 0 ? Ink.Ice : Ink.Glass, i * 23, 298, true, 140); } Put(stars, "Meridian");
        // z > map.A - 26 also covers z > map.A, so rain is only placed from -18 up to map.A - 26,
        // leaving out 10 to 22. Each root becomes a column of nine streaks 6 units apart that fade
        // to transparent at the top.
        Loom air = new(); for (int i = 0; i < 504; i++) { float zz = R(-18, map.End + 12); if (zz > map.A || (zz > 10f && zz < 22f) || zz > map.A - 26) continue; Vector3 root = Ink.V(R(-14, 14), R(0, 6), zz); float height = R(.07f,.27f); Color c = Ink.Alpha(i % 5 == 0 ? Ink.Ice : Ink.White, R(.12f,.38f)); for (int j = -1; j < 8; j++) { Vector3 r = root + Vector3.up * (j * 6); air.Gradient(r, r + Vector3.right * .009f, r + Ink.V(.023f,height,0), r + Ink.V(.014f,height,0), c, c, Ink.Alpha(c,0), Ink.Alpha(c,0)); } }
        rain = Put(air, "Trace", material: glow);
    }
    private void Transit()
    {
        Loom rail = new();
        for (int bridge = 0; bridge < 19; bridge++)
        {
            // Nineteen bridges, 26 units apart from z = -19 to 449, with elevations cycling
            // through 28, 44 and -4.
            float zz = bridge * 26 - 19, elevation = bridge % 3 == 1 ? 44 : bridge % 3 == 2 ? -4 : 28;
            if (zz > map.A - 12) elevation = bridge % 2 == 1 ? 51 : -12;
            Vector3 p = Ink.V(0, elevation, zz); rail.Box(p, Ink.V(216, .7f, 6), Ink.Glass); rail.Box(p + Ink.V(0, .1f, -3), Ink.V(216, .12f, .08f), Ink.Ice);
            // Twenty sleepers run from x = -100 to x = 90.
            for (int i = 0; i < 20; i++) rail.Box(p + Ink.V(i * 10 - 100, -.4f, 0), Ink.V(3, .18f, 5.8f), Ink.Night);
            for (int lane = 0; lane < 5; lane++) 
            {
                // Neighbouring lanes alternate direction (side) and accent colour.
                Loom cart = new(); Color accent = (bridge + lane) % 2 == 0 ? Ink.Honey : Ink.Ice; float side = lane % 2 == 0 ? 1 : -1;
                // The streak sits at -side × 5, on the side opposite the sign of the cart's stored
                // speed.
                cart.Hull(Vector3.zero, Ink.V(5, .82f, 1.78f), .7f, Ink.Plate); cart.Hull(Vector3.up * .46f, Ink.V(3.2f, .66f, 1.53f), .65f, Ink.Glass); cart.Box(Ink.V(0, .1f, -.85f), Ink.V(4, .22f, .16f), accent); cart.Box(Ink.V(-side * 5f, 0, 0), Ink.V(7f, .07f, 1.06f), Ink.Shade(accent, .6f));
                Transform t = Put(cart, "Express", Ink.V(R(-80, 80), elevation + 1, zz + side * 1.28f));
                // Stores a signed speed of 9–24 units along side, plus a random value from 0 to
                // 170.
                traffic.Add((t, side * R(9, 24), R(0, 170)));
            }
        }
        Put(rail, "Flyovers");
    }
}
