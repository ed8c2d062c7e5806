// Stands in for BoneLib's CommonBarcodes, names for the game's crates. The gun barcodes are the ten the mod gives its bots guns
// from (Bot.Tripping.cs); which kind of gun each name calls is this stand-in's own choice. The melee barcodes name stand-in crates.
namespace BoneLib
{
    public static class CommonBarcodes
    {
        public static class Guns
        {
            public const string Pistol = "c1534c5a-fcfc-4f43-8fb0-d29531393131";
            public const string Revolver = "c1534c5a-bcb7-4f02-a4f5-da9550333530";
            public const string SMG = "c1534c5a-2a4f-481f-8542-cc9545646572";
            public const string Carbine = "c1534c5a-d00c-4aa8-adfd-3495534d474d";
            public const string Rifle = "c1534c5a-8d03-42de-93c7-f595534d4755";
            public const string Shotgun = "c1534c5a-4c47-428d-b5a5-b05747756e56";
            public const string HeavyPistol = "c1534c5a-40e5-40e0-8139-194347756e55";
            public const string MachinePistol = "c1534c5a-a6b5-4177-beb8-04d947756e41";
            public const string BattleRifle = "c1534c5a-9112-49e5-b022-9c955269666c";
            public const string LightMachineGun = "c1534c5a-c061-4c5c-a5e2-3d955269666c";
        }

        public static class Melee
        {
            public const string Knife = "StandIn.Melee.Knife";
            public const string Sword = "StandIn.Melee.Sword";
            public const string Axe = "StandIn.Melee.Axe";
            public const string Bat = "StandIn.Melee.Bat";
            public const string Crowbar = "StandIn.Melee.Crowbar";
            public const string Hammer = "StandIn.Melee.Hammer";
        }
    }
}
