-- VRKneeboard DCS GUI hook.
-- DCS runs every script in <Saved Games>\DCS\Scripts\Hooks when its GUI starts; VRKneeboard's
-- "Install hooks" button copies this file there. VRKneeboard reads nothing back from DCS, so the
-- hook only registers an empty set of callbacks.
local vrkCallbacks = {}

DCS.setUserCallbacks(vrkCallbacks)
