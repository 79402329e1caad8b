// The host's part, as the game and BepInEx play it: each argument is another plugin installed
// beside this one (a GUID or a name). The plugin loads through the chainloader, frames run through
// preload and the main menu, then a game starts with one planet and two towers.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
foreach (var other in args)
    Chainloader.PluginInfos[other] = new PluginInfo { Metadata = new BepInPlugin(other, other, "1.0.0") };
Chainloader.Load(typeof(StationAssistant.Plugin).Assembly);

Frames.Step();
VFPreload.done = true;
VFPreload.InvokeOnLoadWorkEnded();
DSPGame.IsMenuDemo = true;
new GameObject("UI Root").AddComponent<UIRoot>()._OnOpen();
for (var i = 0; i < 3; i++) Frames.Step();
DSPGame.IsMenuDemo = false;

GameMain.NewGame(1);
var factory = GameMain.data.factories[0];
var planetary = factory.entityPool[factory.BuildEntity(LDB.items.Select(2103).ModelIndex)].stationId;
var stellar = factory.entityPool[factory.BuildEntity(LDB.items.Select(2104).ModelIndex)].stationId;

var window = new GameObject("Station Window", typeof(RectTransform)).AddComponent<UIStationWindow>();
window.factory = factory;
window.transport = factory.transport;
window.stationId = stellar;
window.OnStationIdChange();
Frames.Step();

Console.WriteLine($"planetary tower: {factory.transport.stationPool[planetary].storage.Length} slots");
Console.WriteLine($"interstellar tower: {factory.transport.stationPool[stellar].storage.Length} slots");
var button = window.windowTrans.Find("station-assistant-set-slots");
if (button != null && button.gameObject.activeSelf)
    Console.WriteLine($"slot button: {button.GetComponentInChildren<Text>().text}");
