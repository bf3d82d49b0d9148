// Stand-in for the golf game's HUD parts (global namespace): the wind readout (label and badge
// images) and the swing power bar that the aiming flow drives. Nothing is drawn.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine.UI;

public class WindInfoUi : UnityEngine.MonoBehaviour
{
    internal TextMeshProUGUI windSpeedLabel;
    internal Image background;
    internal Image arrow;
    internal Image arrowOutline;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => windSpeedLabel.text = WindManager.CurrentWindSpeed + " km/h";
}

public class SwingPowerBarUi : SingletonBehaviour<SwingPowerBarUi>
{
    internal bool terrainLayersShown;
    internal float power;

    // Shows the estimate's terrain strips (PlayerGolfer.estimatedDistances) along the bar.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTerrainLayers() => terrainLayersShown = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideTerrainLayers() => terrainLayersShown = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNormalizedPower(float normalizedPower) => power = normalizedPower;
}
