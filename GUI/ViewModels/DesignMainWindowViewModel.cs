using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using WelmeDor;
using DynamicData;
using GUI.Models;

namespace GUI.ViewModels;

public class DesignMainWindowViewModel : MainWindowViewModel
{
    public DesignMainWindowViewModel()
    {
        // Listed modules are stamped with today's date, while most firmware images carry fixed
        // dates.
        var items = new List<Module>() { new SerialNumberModule(ModuleType.MAIN,"0001111",1,1,DateOnly.FromDateTime(DateTime.Now)), new EthernetModule(EthernetModuleType.EF,null,3,2,DateOnly.FromDateTime(DateTime.Now)), new Module(ModuleType.RS_485,2,3,DateOnly.FromDateTime(DateTime.Now)),new SerialNumberModule(ModuleType.BC01,"000222",1,1,DateOnly.FromDateTime(DateTime.Now))};
        // Each First call throws InvalidOperationException if no module in items has that type, so
        // every lookup needs a matching entry in items. The last item has no firmware, and the
        // RS_485 firmware reuses the listed module instance itself rather than a separate copy.
        Modules.AddRange(new List<ModuleItem>()
        {
            new ModuleItem(items.First(m=>m.Type == ModuleType.MAIN), new HexFirmware(new SerialNumberModule(ModuleType.MAIN,"0001111",1,1,new DateOnly(2011,1,1)),null)),
            new ModuleItem(items.First(m=>m.Type == ModuleType.ETHERNET), new HexFirmware(new EthernetModule(EthernetModuleType.EF,null, 3, 2,  new DateOnly(2025,2,2)),null)),
            new ModuleItem(items.First(m=>m.Type == ModuleType.RS_485), new HexFirmware(items.First(m=>m.Type == ModuleType.RS_485),null)),
            new ModuleItem(items.First(m=>m.Type == ModuleType.BC01), null)
        });
    }
}
