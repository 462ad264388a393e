// Stand-in for KG's Marketplace & Server NPCs (MarketplaceAndServerNPCs; not available here): only its KG Chat module,
// Marketplace.Modules.KG_Chat.KG_Chat.ApplyKGChat, which takes the game's chat over (renamed "KGChat") when the chat wakes.
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Marketplace
{
    [BepInPlugin(Guid, "Marketplace", "9.4.2")]
    public partial class MarketplacePlugin : BaseUnityPlugin
    {
        public const string Guid = "MarketplaceAndServerNPCs";
        public const string KgChatTypeName = "Marketplace.Modules.KG_Chat.KG_Chat";

        private static Type _kgChat;

        private void Awake()
        {
            if (_kgChat != null) return;
            _kgChat = DefineKgChat();
            new Harmony(Guid).Patch(AccessTools.Method(typeof(Chat), nameof(Chat.Awake)), postfix: new HarmonyMethod(typeof(MarketplacePlugin), nameof(ChatAwakePostfix)));
        }

        private static void ChatAwakePostfix() => _kgChat.GetMethod("ApplyKGChat").Invoke(null, null);

        /// <summary>VikingOS looks KG Chat up by type name in every loaded assembly, so the type lives in an assembly
        /// made when this mod loads (in Stubs it would be found with the mod absent). Its ApplyKGChat calls TakeOverChat.</summary>
        private static Type DefineKgChat()
        {
            AssemblyBuilder assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(Guid), AssemblyBuilderAccess.Run);
            TypeBuilder type = assembly.DefineDynamicModule(Guid).DefineType(KgChatTypeName, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            ILGenerator il = type.DefineMethod("ApplyKGChat", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes).GetILGenerator();
            il.Emit(OpCodes.Call, typeof(MarketplacePlugin).GetMethod(nameof(TakeOverChat)));
            il.Emit(OpCodes.Ret);
            return type.CreateType();
        }

        /// <summary>KG Chat replacing the game's chat window (here: renaming it, which is how VikingOS tells).</summary>
        public static void TakeOverChat()
        {
            if (Chat.instance == null) return;
            Chat.instance.gameObject.name = "KGChat";
            BepInEx.Logging.Logger.CreateLogSource("Marketplace").LogInfo("KG Chat replaced the game's chat window.");
        }
    }
}
