// Example host: loads the plug-in, sets zombie mode up from the boarding-pass menu, starts a run
// from the kiosk with one player near a cliff, ticks two minutes of frames, and ends the run.
using System;
using System.IO;
using MivaRo.SmartZombies;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

string config = Path.Combine(Path.GetTempPath(), "SmartZombiesHost", "config");
HostGame.Boot(config);

HostGame.Pass.Initialize();
HostGame.Control<Button>("ZombieModeButton").Click();
HostGame.Control<Toggle>("Automatic Zombie Spawning").isOn = true;
HostGame.Control<Toggle>("Chaos Mode").isOn = true;
HostGame.Control<Toggle>("Zombie Respawn").isOn = true;
HostGame.Control<InputField>("Initial Spawn Delay").Edit("2");
HostGame.Control<InputField>("Spawn Interval").Edit("45");
HostGame.Control<InputField>("Spawn Distance").Edit("45");
Console.WriteLine("SmartZombies.json:\n" + File.ReadAllText(Path.Combine(config, "SmartZombies.json")));

HostGame.BuildIsland();
Character player = HostGame.SpawnPlayer(new Vector3(0f, 0f, 17.5f));
HostGame.Kiosk.StartGame();
// Joining the room again, as a late client would, restores the published run settings.
PhotonNetwork.JoinOfflineRoom("Island", PhotonNetwork.CurrentRoom.CustomProperties);
EngineLoop.Run(3000, 0.02f);
foreach (MushroomZombie zombie in UnityEngine.Object.FindObjectsOfType<MushroomZombie>()) zombie.GetComponent<Character>().RPCA_Die();
EngineLoop.Run(3000, 0.02f);
Console.WriteLine($"After {Time.time:0}s: {UnityEngine.Object.FindObjectsOfType<MushroomZombie>().Length} zombies, player fell {player.data.fallSeconds > 0f}, dead {player.data.dead}");
RunManager.Instance.EndGame();
EngineLoop.Run(10, 0.02f);
HostGame.Control<Button>("Button SPAWN SETTINGS").Click();
