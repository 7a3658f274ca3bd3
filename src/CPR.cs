/*
 * Lets the player revive a dead ped near them. Each tick finds a dead ped near the point ahead of
 * the player and, while the player is on foot, shows a help prompt; the Context control or
 * releasing the key from CPR.ini plays a CPR animation, waits four seconds, then resurrects the
 * ped, restores its collision, clears both peds' tasks and has it say thanks.
 */
using GTA;
using GTA.Native;
using System;
using System.Windows.Forms;

public class CPR : Script
{
    ScriptSettings config;
    string text;
    System.Windows.Forms.Keys CPRKey;

    public CPR()
    {
        Tick += OnTick;
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        Interval = 10;

        // Load Stuff
        UI.Notify("~b~[CPR] ~g~Loaded! by ~p~JaneModder");
        UI.Notify("~b~[CPR] ~w~Press~b~ The key you set in ~r~CPR.ini ~w~to perform CPR on a person!");

        config = ScriptSettings.Load("scripts\\CPR.ini");
        // The key is read once here, and U is used when the Options section has no CPRKey entry.
        CPRKey = config.GetValue<System.Windows.Forms.Keys>("Options", "CPRKey", System.Windows.Forms.Keys.U);
    }

    void OnTick(object sender, EventArgs e)
    {
        // Get local player.
        Ped localped;
        localped = Game.Player.Character;

        // The search centre is 2 units along the facing direction, so with radius 8 a ped up to 10
        // units in front or 6 behind can be chosen.
        Ped closestped = World.GetClosestPed(localped.Position + localped.ForwardVector * 2, 8f);
        if (closestped != null && closestped.IsDead && localped.IsOnFoot)
        {
            Function.Call(Hash._SET_TEXT_COMPONENT_FORMAT, "STRING");
            // The key enum prints by name, so the default shows as "Press U".
            Function.Call(Hash._ADD_TEXT_COMPONENT_STRING, "Press ~r~" + CPRKey + " ~w~to revive this person");
            Function.Call(Hash._DISPLAY_HELP_TEXT_FROM_STRING_LABEL, 0, 0, 1, -1);

            // Context is a game control separate from CPRKey, so either input triggers the same
            // revive sequence.
            if (Game.IsControlPressed(2, GTA.Control.Context))
            {
                localped.Task.PlayAnimation("missheistfbi3b_ig8_2", "cpr_loop_paramedic");
                // Blocks this script for 4000 ms while the animation plays, so no ticks or key
                // handling run meanwhile.
                Script.Wait(4000);
                Function.Call(Hash.RESURRECT_PED, closestped);
                Function.Call(Hash.REVIVE_INJURED_PED, closestped);
                closestped.HasCollision = true;
                Function.Call(Hash.SET_ENTITY_COLLISION, closestped, true, true);
                // Clearing immediately stops the looping CPR animation on the player.
                Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, localped);
                Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, closestped);
                Function.Call(Hash._PLAY_AMBIENT_SPEECH1, closestped, "GENERIC_THANKS", "SPEECH_PARAMS_FORCE", 1);
            }
        }
    }
    
    void OnKeyDown(object sender, KeyEventArgs e)
    {
    }

    void OnKeyUp(object sender, KeyEventArgs e)
    {
        // Get local player.
        Ped localped;
        localped = Game.Player.Character;

        Ped closestped = World.GetClosestPed(localped.Position + localped.ForwardVector * 2, 8f);
        // Matches the tick's checks plus the key, and fires on release.
        if (e.KeyCode == CPRKey && closestped != null && closestped.IsDead && localped.IsOnFoot )
        {
            localped.Task.PlayAnimation("missheistfbi3b_ig8_2", "cpr_loop_paramedic");
            Script.Wait(4000);
            Function.Call(Hash.RESURRECT_PED, closestped);
            Function.Call(Hash.REVIVE_INJURED_PED, closestped);
            closestped.HasCollision = true;
            Function.Call(Hash.SET_ENTITY_COLLISION, closestped, true, true);
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, localped);
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, closestped);
            Function.Call(Hash._PLAY_AMBIENT_SPEECH1, closestped, "GENERIC_THANKS", "SPEECH_PARAMS_FORCE", 1);
        }
    }
}
