// Runs the mod as the loader would: start, load a fresh save into the Main scene, greet Marco,
// let a game day pass, save - and prints what the mod logs.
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
UnityEngine.Object.FindObjectOfType<Marco>().SetGreeted();
Host.Frames(200, 10);
Host.Save();
Console.WriteLine($"Saved to {save}");
