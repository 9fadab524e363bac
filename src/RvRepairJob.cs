/*
 * Sends Marco's texts to the player through the NPC found by Questline.MarcoId and logs each one;
 * when he is not in the scene, the text is dropped with a warning.
 */
using S1API.Entities;
using WelteNia;
using RVRepairVan.Quests;

namespace RVRepairVan;

/// <summary>Marco's side of the job: his texts to the player.</summary>
[SourceNotice(SourceNotice.Short)]
internal static class RvRepairJob
{
    internal static void TextFromMarco(string text)
    {
        NPC marco = NPC.Get(Questline.MarcoId);
        if (marco == null) { Core.Log.Warning("[Quest] Marco is not in the scene - his text is lost: " + text); return; }
        marco.SendTextMessage(text);
        Core.Log.Msg("[Quest] Marco texts: " + text);
    }
}
