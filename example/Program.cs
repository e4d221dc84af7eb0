// The start: plays the host. Lays out a scene with the stand-ins, loads HeelAdjust3 through the
// plug-in manager (on the Person, or on CoreControl with "scene"), opens its panel, runs frames
// and prints what came out.
using System;
using System.IO;
using System.Linq;
using Fendatro;
using MVR.FileManagementSecure;
using UnityEngine;

// Passing "scene" as the first argument switches to the CoreControl layout below.
var sceneMode = args.FirstOrDefault() == "scene";
// Walks up from the build output folder into src. The path is recorded for the plug-in, and
// Mechanics.GetBundlePath looks for footsteps.assetbundle in the same folder.
var pluginFile = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/HeelAdjust3.cslist"));
// The host's current folder, where Saves/ lives.
Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("heeladjust3-").FullName);
FileManagerSecure.CreateDirectory(Mechanics.presetDir);
// A user preset named after the Stiletto item's display name, so Eve's shoe starts from these
// values: heel height 0.1, foot slope 5 and toe bend -10.
FileManagerSecure.WriteAllText(Mechanics.presetDir + "/Stiletto.json", "{\"heel\":[\"0.01\",\"0.1\",\"0.012\"],\"foot\":[\"5\",\"0\",\"0\"],\"toe\":[\"-10\",\"0\",\"0\"]}");

var sc = SuperController.singleton;
var floor = sc.AddAtom("Slate", "Floor");
Atom AddPerson(string uid, string shoe)
{
    var person = sc.AddAtom("Person", uid);
    var selector = person.GetComponentInChildren<DAZCharacterSelector>();
    selector.SetActiveClothingItem(selector.AddClothingItem(uid + "_" + shoe, shoe), true);
    return person;
}
var eve = AddPerson("Eve", "Stiletto");
// FlexIt is loaded first. Its storable id, plugin#0_FlexIt, ends with FlexIt, which is what
// Mechanics.HandShakeWithFlexIt looks for.
eve.GetComponent<MVRPluginManager>().LoadPlugin<FlexIt>("Custom/Scripts/FlexIt.cs");

var host = sceneMode ? sc.AddAtom("CoreControl", "CoreControl") : eve;
var plugin = host.GetComponent<MVRPluginManager>().LoadPlugin<HeelAdjust3>(pluginFile);
Frame.Run(5);
// The panel starts inactive, and switching it on is how the plug-in's UI is opened here.
plugin.UITransform.gameObject.SetActive(true);
Frame.Run(5);

void Report(Atom person)
{
    Transform Bone(string name) => person.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    // hipControl starts at height 1, so subtracting 1 leaves the raise Mechanics added. With the
    // Stiletto preset in Hip mode, that is 0.100.
    Console.WriteLine($"{person.name}: left foot slope {Bone("lFoot").localEulerAngles.x:F2}, right foot slope {Bone("rFoot").localEulerAngles.x:F2}, toe bend {Bone("lToe").localEulerAngles.x:F2}, hip raise {Bone("hipControl").localPosition.y - 1:F3}");
}

if (sceneMode)
{
    AddPerson("Ada", "Sneaker");
    Frame.Run(10);
    var chooser = plugin.leftUIElements[0].GetComponent<UIDynamicPopup>().popup;
    Console.WriteLine("Person chooser: " + string.Join(", ", chooser.popupValues));
    // Setting currentValue acts like a user's pick and runs the chooser's change handlers.
    chooser.currentValue = "Eve";
    Console.WriteLine("Settings shown for Eve: " + plugin.uiOrdered.Count + " controls");
    Report(eve);
    Report(sc.GetAtomByUid("Ada"));
}
else
{
    Report(eve);
}

var heel = eve.GetComponentsInChildren<CollisionHandler>().First();
heel.OnCollisionEnter(new Collision(floor.GetComponentInChildren<Collider>(), new Vector3(0, -1.5f, 0)));
Frame.Run(60);
// Unity's Destroy takes effect after the current frame, so one more frame runs before the final
// report.
plugin.manager.RemovePlugin(plugin);
Frame.Run();
Console.Write("Plug-in removed. ");
Report(eve);
