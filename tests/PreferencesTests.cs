/*
 * Checks that the mod's preferences file turns the mod off and on and sets prices. StartWith
 * writes the file under an [RVRepairVan] section and re-reads it through
 * RVRepairVanPreferences.Init. The finally block deletes the file and runs Init again, so later
 * tests get the defaults back.
 */
using System.IO;
using System.Linq;
using MarcosBodyshop.Api;
using MelonLoader;
using RVRepairVan.Api;
using RVRepairVan.Base;
using RVRepairVan.Config;
using RVRepairVan.Garage;
using Xunit;

namespace RVRepairVan.Tests;

public class PreferencesTests
{
    private static void StartWith(string lines)
    {
        // The host is started before the file is written.
        RVRepairVan.Example.Host.Start();
        Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.DefaultFile));
        File.WriteAllText(MelonPreferences.DefaultFile, "[RVRepairVan]\n" + lines);
        RVRepairVanPreferences.Init();
    }

    [Fact]
    public void PreferencesFileSwitchesTheModAndSetsPrices()
    {
        try
        {
            StartWith("Enabled = false\n");
            Game.Repaired();
            Assert.False(RvRepairVanApi.IsEnabled);
            Il2CppScheduleOne.Money.MoneyManager.Instance.cashBalance = 100000;
            // With the mod off, the grant is refused despite enough cash.
            Assert.NotNull(RvUpgrades.HostGrant(RvUpgrade.Engine));

            StartWith("Enabled = true\nPriceEngine = 1234\nPriceWorkshopFloor = 777\n");
            Assert.True(RvRepairVanApi.IsEnabled);
            Assert.Equal(1234, RvRepairVanApi.EnginePrice);
            var workshop = BodyshopApi.Categories.First(c => c.Id == RvGarage.WorkshopCategory);
            // The floor price in the workshop category follows PriceWorkshopFloor; Entries accepts
            // a null vehicle here.
            Assert.Equal(777, workshop.Entries(null).First().Price);
            string file = File.ReadAllText(MelonPreferences.DefaultFile);
            Assert.Contains("PriceEngine", file);
            // Only some price keys end up in the written file: the engine key is present, while
            // the crew-quarters and loading-dock keys are absent.
            Assert.DoesNotContain("PriceCrewQuarters", file);
            Assert.DoesNotContain("PriceLoadingDock", file);
        }
        finally { File.Delete(MelonPreferences.DefaultFile); RVRepairVanPreferences.Init(); }
    }
}
