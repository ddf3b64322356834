using UnityEngine;

/// <summary>
/// Once per scene: loads the data files of the data folder (Application.dataPath), starts tracing
/// when asked, and sets the layer masks of CYTagsManager from the scene's layers.
/// </summary>
public class CYSceneSetup : MonoBehaviour
{
	public string ManeuversFile = "Maneuvers.txt";
	public string ShipDataFile = "ShipData.txt";
	public string TagsFile = "Tags.txt";
	public bool Tracing;						// turns CYTraceManager on and opens its files

	void Awake() {
		if (Tracing) {
			CYTraceManager.Enabled = true;
			CYTraceManager.Setup();
		}

		// Dodges in the ship data name maneuvers, so the maneuvers are read first.
		TextAsset data = LoadData(ManeuversFile);
		if (data != null) {
			Maneuver.Setup(data);
		}
		data = LoadData(ShipDataFile);
		if (data != null) {
			CYShipData.Setup(data);
		}
		data = LoadData(TagsFile);
		if (data != null) {
			CYTagsManager.Setup(data);
		}

		// The scene's layers: Player, Enemies (the AI ships), Asteroids, Obstacles (fixed walls),
		// Threats (fixed hazards) and MovingThreats.
		CYTagsManager.LOSSimpleMask = LayerMask.GetMask("Obstacles", "Asteroids");
		CYTagsManager.LOSDetailMask = LayerMask.GetMask("Obstacles", "Asteroids", "Enemies", "Player");
		CYTagsManager.ForcePathingMask = LayerMask.GetMask("Obstacles");
		CYTagsManager.AvailableSpaceMask = LayerMask.GetMask("Obstacles", "Asteroids", "Enemies", "Player");
		CYTagsManager.AvailableSimpleMask = LayerMask.GetMask("Obstacles", "Asteroids");
		CYTagsManager.MovingCollisionMask = LayerMask.GetMask("Enemies", "Player", "Asteroids");
		CYTagsManager.FixedCollisionMask = LayerMask.GetMask("Obstacles");
		CYTagsManager.EnemiesMask = LayerMask.GetMask("Enemies", "Player");
		CYTagsManager.ShootAsteroidsMask = LayerMask.GetMask("Asteroids");
		CYTagsManager.AvoidanceMask = LayerMask.GetMask("Threats");
		CYTagsManager.MovingThreatsMask = LayerMask.GetMask("MovingThreats");
	}

	// CYTraceManager's own quit handler is static, so the engine does not call it; it closes the
	// files that Setup opened.
	void OnApplicationQuit() {
		if (Tracing) {
			CYTraceManager.OnApplicationQuit();
		}
	}

	// A missing or empty data file is reported.
	TextAsset LoadData(string file) {
		string path = Application.dataPath + "/" + file;
		string text = CYReader.ReadFileContents(path);
		if (string.IsNullOrEmpty(text)) {
			Debug.LogError(string.Format("CYSceneSetup.LoadData: cannot read data file {0}", path));
			return null;
		}
		TextAsset data = new TextAsset(text);
		data.name = file;
		return data;
	}
}
