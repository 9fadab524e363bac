// Runs the mod as the loader would: start, load a fresh save into the Main scene, greet Marco,
// let a game day pass, buy the engine, take the RV out and home, save - and prints what the mod logs.
using System;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using MelonLoader;
using UnityEngine;
using RVRepairVan.Example;

MelonLogger.Written += Console.WriteLine;
Host.Start();
string save = Host.NewSaveFolder("example");
Host.LoadMain(save);
Host.Frames(10);
var marco = UnityEngine.Object.FindObjectOfType<Marco>();
marco.SetGreeted();
Host.Frames(200, 10);
// With the cash for it, asking Marco about more work and greeting him again buys the engine; take
// the wheel, then send the RV home.
Il2CppScheduleOne.Money.MoneyManager.Instance.cashBalance = 10000;
marco.SetGreeted();
marco.SetGreeted();
RVRepairVan.Managers.RVManager.Model.Find("rv/Main/RVRepairVan_Drive").GetComponent<Il2CppScheduleOne.Interaction.InteractableObject>().StartInteract();
Host.Frames(30);
RVRepairVan.Api.RvRepairVanApi.SendHome("the example is over");
Host.Save();
Console.WriteLine($"Saved to {save}");
