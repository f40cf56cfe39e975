// Stand-in for Photon (PUN classic): the network in offline, solo play; not the real library.
public static class PhotonNetwork
{
    static int lastSceneViewID;
    /// False while playing solo; a host may set it to play a guest.
    public static bool isNonMasterClientInRoom { get; set; }
    /// No room while playing solo.
    public static Room room { get; set; }
    public static int AllocateSceneViewID() => ++lastSceneViewID;
}

public class Room
{
    public int PlayerCount { get; set; } = 1;
}

public enum PhotonTargets { All, Others }

public enum OwnershipOption { Fixed }
