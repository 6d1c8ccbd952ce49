// SKELETON: to be implemented (game screen issue)
using System;
using TMPro;
using UnityEngine;

namespace MelvaRex.Screen.Screens
{
    public class HiScoreScreen : BaseScreen
    {
        public override Type type => Type.HISCORE;
        public Color DimNameColor => throw new NotImplementedException();
        public Color? ConfigureSignaturePreview(TMP_Text preview, int rank) => throw new NotImplementedException();
    }
}
