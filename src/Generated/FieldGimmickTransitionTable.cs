/*
 * Gives a fixed lookup from a scene key to the transition gimmick instances placed in that scene,
 * each carrying its map, instance Id, resource name and world position. All data sits in one
 * static dictionary that its initializer fills once, before the class is first used. There are no
 * methods, so callers read Scenes directly and no call order is needed. Only 17 scene keys exist.
 * A key that isn't listed, such as 106 or 201, makes the indexer throw KeyNotFoundException, while
 * TryGetValue returns false for it.
 */
using System.Collections.Generic;

namespace EVROTEC.Accessibility.Generated;

/// <summary>
/// Transition/change gimmick instances per field scene: instance Id, Name (the static
/// actCode resource name, e.g. "hazama_gate01") and its world position.
/// Generated from the recorded baseline scene objects.
/// </summary>
internal static class FieldGimmickTransitionTable
{
    /// <summary>
    /// Being a readonly record struct, it compares by value across all six fields and can't be
    /// changed after construction, so an altered entry needs a with expression. In every row
    /// listed, Id is MapId times 1000 plus a suffix: MapId 109 with suffix 601 gives 109601, and
    /// MapId 10902 with suffix 8 gives 10902008. Name is not unique. "hazama_gate01", "way_out" and
    /// "warp01" to "warp14" recur across maps, and entries 107008 and 107009 share one Name. Id is
    /// therefore the field that tells instances apart.
    /// </summary>
    internal readonly record struct Transition(int MapId, int Id, string Name, float X, float Y, float Z);

    /// <summary>
    /// In every row, MapId is the scene key times 100 plus two digits. Key 1 holds MapIds 103 to
    /// 109 (1 * 100 + 3 = 103), key 101 holds 10103 to 10109, and key 208 holds 20810 to 20813. One
    /// scene can therefore list several maps whose entries repeat. Under key 208, each of the four
    /// maps carries "way_out" plus the same fourteen warp entries at identical coordinates, and the
    /// position (0, 30, 56.633) recurs under keys 202, 203, 204, 205 and 208. Each array is written
    /// in ascending Id order, but nothing sorts it at run time, so any lookup relying on that order
    /// depends on new rows keeping it.
    /// </summary>
    internal static readonly Dictionary<int, Transition[]> Scenes = new()
    {
        [1] = [ // 1_KatsuragiField
            new Transition(103, 103001, "DigitalGate", -46.071f, -13f, -55.453f),
            new Transition(105, 105001, "hazama_gate01", -0.2f, 1.2f, -52f),
            new Transition(107, 107008, "", -33.18f, 0.054f, 4.561f),
            new Transition(107, 107009, "", -33.141f, 0.054f, 4.53f),
            new Transition(109, 109002, "hazama_gate01", -26.283f, -0.001f, -66.78f),
            new Transition(109, 109601, "gate_s910_169", 10.483f, 0f, -12.345f),
            new Transition(109, 109602, "opengate_s010_156", 17.549f, 0f, -9.289f),
            new Transition(109, 109603, "gate_s010_156", 17.571f, 0f, -9.35f),
        ],
        [2] = [ // 2_SeikyoField
            new Transition(203, 203001, "hazama_gate01", 23.031f, 0f, 10.144f),
            new Transition(203, 203500, "s110_105_002", 23.096f, -0.001f, -24.366f),
            new Transition(203, 203501, "s110_113_001", 24.788f, 0f, 46.669f),
            new Transition(203, 203502, "s900_216_hazama", 92.399f, 0f, -7.861f),
        ],
        [3] = [ // 3_GeesthachtField
            new Transition(302, 302700, "s200_147_gate", -0.967f, 0f, 16.236f),
        ],
        [4] = [ // 4_HozukiField
            new Transition(401, 401002, "hazama_gate01", 9.466f, -0.02f, -33.12f),
        ],
        [101] = [ // 1_01_KatsuragiPark
            new Transition(10103, 10103001, "hazama_gate01", -51.238f, 42.059f, 11.346f),
            new Transition(10107, 10107001, "hazama_gate01", 83.189f, 39.975f, -80.455f),
            new Transition(10109, 10109001, "hazama_gate01", -6.003f, 20.779f, -108.048f),
        ],
        [102] = [ // 1_02_KatsuragiTerminalTown
            new Transition(10202, 10202010, "hazama_gate01", -35.711f, 8.038f, -38.486f),
            new Transition(10216, 10216001, "merc_gate01", 0f, 0f, 8f),
            new Transition(10216, 10216002, "hazama_gate01", 7.697f, -0.001f, 29.376f),
            new Transition(10216, 10216100, "merc_gate05", 0f, 0f, 8f),
            new Transition(10217, 10217300, "hazama_gate01", -68f, 12f, -29.5f),
        ],
        [103] = [ // 1_03_KatsuragiField
            new Transition(10302, 10302010, "hazama_gate01", -65.777f, 1.415f, 37.034f),
            new Transition(10302, 10302011, "hazama_gate02", -88.569f, 32.77f, -1.171f),
            new Transition(10304, 10304010, "hazama_gate01", 30.307f, -4.466f, 33.813f),
        ],
        [104] = [ // 1_04_KatsuragiComInfraLab
            new Transition(10403, 10403010, "hazama_gate01", -13.843f, 54.68f, 73.209f),
            new Transition(10404, 10404002, "hazama_gate01", -71.361f, 2.525f, -42.255f),
            new Transition(10405, 10405010, "hazama_gate01", -56.311f, 4.007f, -9.001f),
        ],
        [105] = [ // 1_05_KatsuragiTradeTunnel
            new Transition(10501, 10501010, "hazama_gate01", -88.518f, 1.015f, 17.466f),
            new Transition(10502, 10502100, "hazama_gate01", 42.226f, -17.536f, -47.455f),
            new Transition(10506, 10506001, "hazama_gate01", 8.353f, -0.021f, 82.186f),
        ],
        [107] = [ // 1_07_KatsuragiME
            new Transition(10703, 10703013, "hazama_gate01", 43.56f, 9.749f, -7.872f),
        ],
        [109] = [ // 1_09_KatsuragiAnsysArchives
            new Transition(10901, 10901003, "enemy_gate01", -30.169f, -24.884f, -80.277f),
            new Transition(10902, 10902002, "enemy_gate01", 0.148f, 20.421f, -26.829f),
            new Transition(10902, 10902003, "enemy_gate02", -43.051f, 9.911f, 59.611f),
            new Transition(10902, 10902004, "enemy_gate02", -16.029f, 14.394f, 69.614f),
            new Transition(10902, 10902005, "enemy_gate02", 21.802f, 4.234f, 72.628f),
            new Transition(10902, 10902006, "enemy_gate02", 54.192f, 22.762f, 83.717f),
            new Transition(10902, 10902007, "enemy_gate02", 11.166f, 31.182f, 61.975f),
            new Transition(10902, 10902008, "enemy_gate02", -38.887f, 35.966f, 77.239f),
            new Transition(10906, 10906104, "enemy_gate01", -0.272f, -15f, -48.69f),
            new Transition(10906, 10906105, "enemy_gate02", -0.216f, -15f, 40.147f),
        ],
        [110] = [ // 1_10_KatsuragiTower
            new Transition(11001, 11001502, "s200_146_001", 34.494f, -3.452f, 36.165f),
        ],
        [202] = [ // 2_02_SeikyoTunnel
            new Transition(20210, 20210001, "way_out", 0f, 30f, 56.633f),
            new Transition(20211, 20211001, "way_out", 0f, 30f, 56.633f),
            new Transition(20212, 20212001, "way_out", 0f, 30f, 56.633f),
            new Transition(20213, 20213001, "way_out", 0f, 30f, 56.633f),
            new Transition(20220, 20220001, "way_out", 0f, 29.999f, 44f),
            new Transition(20221, 20221001, "way_out", 0f, 29.999f, 44f),
            new Transition(20222, 20222001, "way_out", 0f, 29.999f, 44f),
        ],
        [203] = [ // 2_03_SeikyoField
            new Transition(20310, 20310001, "way_out", 0f, 30f, 56.633f),
            new Transition(20311, 20311002, "way_out", 0f, 30f, 56.633f),
            new Transition(20312, 20312001, "way_out", 0f, 30f, 56.633f),
            new Transition(20313, 20313001, "way_out", 0f, 30f, 56.633f),
        ],
        [204] = [ // 2_04_SeikyoCity
            new Transition(20415, 20415001, "way_out", 0f, 30f, 56.633f),
            new Transition(20416, 20416001, "way_out", 0f, 30f, 56.633f),
            new Transition(20417, 20417001, "way_out", 0f, 30f, 56.633f),
            new Transition(20418, 20418001, "way_out", 0f, 30f, 56.633f),
            new Transition(20420, 20420001, "way_out", 0f, 30f, 56.633f),
            new Transition(20421, 20421001, "way_out", 0f, 30f, 56.633f),
            new Transition(20422, 20422001, "way_out", 0f, 30f, 56.633f),
            new Transition(20423, 20423001, "way_out", 0f, 30f, 56.633f),
        ],
        [205] = [ // 2_05_SeikyoArcology
            new Transition(20510, 20510001, "way_out", 0f, 30f, 56.633f),
            new Transition(20511, 20511001, "way_out", 0f, 30f, 56.633f),
            new Transition(20512, 20512001, "way_out", 0f, 30f, 56.633f),
            new Transition(20513, 20513001, "way_out", 0f, 30f, 56.633f),
            new Transition(20520, 20520002, "way_out", -0.531f, 30f, -0.953f),
        ],
        [208] = [ // 2_08_SeikyoLastArea
            new Transition(20810, 20810001, "way_out", 0f, 30f, 56.633f),
            new Transition(20810, 20810007, "warp01", -3.513f, 24f, 5.469f),
            new Transition(20810, 20810008, "warp02", 3.46f, 24f, 5.584f),
            new Transition(20810, 20810009, "warp03", -34.847f, 20f, 9.143f),
            new Transition(20810, 20810010, "warp04", -34.813f, 20f, 2.017f),
            new Transition(20810, 20810011, "warp05", 34.899f, 20f, 9.15f),
            new Transition(20810, 20810012, "warp06", 34.821f, 20f, 2.1f),
            new Transition(20810, 20810013, "warp07", -38.376f, 16f, 40.73f),
            new Transition(20810, 20810014, "warp08", -31.56f, 16f, 40.645f),
            new Transition(20810, 20810015, "warp09", 31.543f, 16f, 40.655f),
            new Transition(20810, 20810016, "warp10", 38.569f, 16f, 40.653f),
            new Transition(20810, 20810017, "warp11", -38.457f, 16f, -29.348f),
            new Transition(20810, 20810018, "warp12", -31.492f, 16f, -29.31f),
            new Transition(20810, 20810019, "warp13", 31.542f, 16f, -29.476f),
            new Transition(20810, 20810020, "warp14", 38.476f, 16f, -29.466f),
            new Transition(20811, 20811001, "way_out", 0f, 30f, 56.633f),
            new Transition(20811, 20811007, "warp01", -3.513f, 24f, 5.469f),
            new Transition(20811, 20811008, "warp02", 3.46f, 24f, 5.584f),
            new Transition(20811, 20811009, "warp03", -34.847f, 20f, 9.143f),
            new Transition(20811, 20811010, "warp04", -34.813f, 20f, 2.017f),
            new Transition(20811, 20811011, "warp05", 34.899f, 20f, 9.15f),
            new Transition(20811, 20811012, "warp06", 34.821f, 20f, 2.1f),
            new Transition(20811, 20811013, "warp07", -38.376f, 16f, 40.73f),
            new Transition(20811, 20811014, "warp08", -31.56f, 16f, 40.645f),
            new Transition(20811, 20811015, "warp09", 31.543f, 16f, 40.655f),
            new Transition(20811, 20811016, "warp10", 38.569f, 16f, 40.653f),
            new Transition(20811, 20811017, "warp11", -38.457f, 16f, -29.348f),
            new Transition(20811, 20811018, "warp12", -31.492f, 16f, -29.31f),
            new Transition(20811, 20811019, "warp13", 31.542f, 16f, -29.476f),
            new Transition(20811, 20811020, "warp14", 38.476f, 16f, -29.466f),
            new Transition(20812, 20812001, "way_out", 0f, 30f, 56.633f),
            new Transition(20812, 20812007, "warp01", -3.513f, 24f, 5.469f),
            new Transition(20812, 20812008, "warp02", 3.46f, 24f, 5.584f),
            new Transition(20812, 20812009, "warp03", -34.847f, 20f, 9.143f),
            new Transition(20812, 20812010, "warp04", -34.813f, 20f, 2.017f),
            new Transition(20812, 20812011, "warp05", 34.899f, 20f, 9.15f),
            new Transition(20812, 20812012, "warp06", 34.821f, 20f, 2.1f),
            new Transition(20812, 20812013, "warp07", -38.376f, 16f, 40.73f),
            new Transition(20812, 20812014, "warp08", -31.56f, 16f, 40.645f),
            new Transition(20812, 20812015, "warp09", 31.543f, 16f, 40.655f),
            new Transition(20812, 20812016, "warp10", 38.569f, 16f, 40.653f),
            new Transition(20812, 20812017, "warp11", -38.457f, 16f, -29.348f),
            new Transition(20812, 20812018, "warp12", -31.492f, 16f, -29.31f),
            new Transition(20812, 20812019, "warp13", 31.542f, 16f, -29.476f),
            new Transition(20812, 20812020, "warp14", 38.476f, 16f, -29.466f),
            new Transition(20813, 20813001, "way_out", 0f, 30f, 56.633f),
            new Transition(20813, 20813007, "warp01", -3.513f, 24f, 5.469f),
            new Transition(20813, 20813008, "warp02", 3.46f, 24f, 5.584f),
            new Transition(20813, 20813009, "warp03", -34.847f, 20f, 9.143f),
            new Transition(20813, 20813010, "warp04", -34.813f, 20f, 2.017f),
            new Transition(20813, 20813011, "warp05", 34.899f, 20f, 9.15f),
            new Transition(20813, 20813012, "warp06", 34.821f, 20f, 2.1f),
            new Transition(20813, 20813013, "warp07", -38.376f, 16f, 40.73f),
            new Transition(20813, 20813014, "warp08", -31.56f, 16f, 40.645f),
            new Transition(20813, 20813015, "warp09", 31.543f, 16f, 40.655f),
            new Transition(20813, 20813016, "warp10", 38.569f, 16f, 40.653f),
            new Transition(20813, 20813017, "warp11", -38.457f, 16f, -29.348f),
            new Transition(20813, 20813018, "warp12", -31.492f, 16f, -29.31f),
            new Transition(20813, 20813019, "warp13", 31.542f, 16f, -29.476f),
            new Transition(20813, 20813020, "warp14", 38.476f, 16f, -29.466f),
        ],
    };
}
