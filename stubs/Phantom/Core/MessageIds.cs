// Stand-in for the Phantom engine (not in the repo): written only from its callers.
namespace Phantom.Core
{
    /// <summary>
    /// Message ids the grammar's symbol renderers switch on (values shared with Message's ids where
    /// sender and receiver mean the same request).
    /// </summary>
    public static class MessageType
    {
        public const int ACTOR_BEING_DRAGGED = 1005;
        public const int ACTOR_FINISHED_DRAG = 1006;
        public const int PROPERTIES_CHANGED = 1007;
        public const int SYMBOL_DRAG = 1012;
        public const int SHORTLIVED = 1018;
        public const int SYMBOL_BEGINDRAG = 1025;
        public const int DROPPED_ACTOR = 1026;
        public const int SET_ALPHABET = 2001;
        public const int BOUNDS_CHANGED = 2002;
        public const int SYMBOL_CHANGED = 2003;
        public const int SET_EDGE_START = 2004;
        public const int SET_EDGE_END = 2005;
        public const int CALCULATE_EDGE_POSITIONS = 2007;
        public const int ENTANGLE = 2008;
        public const int DISENTANGLE = 2009;
        public const int TIE_NODES = 2010;
        public const int SYMBOL_MOUSE_OVER = 2015;
        public const int SYMBOL_MOUSE_OUT = 2016;
        public const int DISCONNECT_EDGE = 2017;
        public const int CONFINE_TO_BOUNDS = 2018;
        public const int RELEASE_FROM_BOUNDS = 2019;
    }

    /// <summary>
    /// Message ids of the tile map and Voronoi renderers.
    /// </summary>
    public static class MsgType
    {
        public const int VoronoiCellUpdated = 1030;
        public const int SetDimensions = 2002;
        public const int SetStartTile = 2020;
    }

    /// <summary>
    /// General message ids.
    /// </summary>
    public static class Messages
    {
        /// <summary>
        /// Data: Vector2 position to jump to.
        /// </summary>
        public const int SetPosition = 2021;
    }

    /// <summary>
    /// Message ids understood by the camera's components.
    /// </summary>
    public static class CameraMessages
    {
        /// <summary>
        /// Data: Vector2(intensity, duration in seconds).
        /// </summary>
        public const int Shake = 34;
    }
}
