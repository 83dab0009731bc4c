global using UnityEngine;
global using HarmonyLib;
global using System.Collections.Generic;
global using RalveVan.Mining;
global using RalveVan.Accretion;
