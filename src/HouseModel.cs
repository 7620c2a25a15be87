// PLACEHOLDER for missing art: the bird houses' models (Birdheim_BirdHouseModel and
// Birdheim_BirdHouseSmallModel) are not here. The piece is dressed with a blank stand-in that has
// the points and colliders BirdHouse looks for: the find box (FindDrop, with its floor and four
// walls in FindDrop's frame) and one BirdSeat per seat on the roof.
using UnityEngine;

namespace Birdheim
{
    internal static class HouseModel
    {
        public static bool Dress(GameObject piece, string modelName)
        {
            if (piece == null)
                return false;

            GameObject model = Child(piece.transform, modelName, Vector3.zero, piece.layer);
            int seats = modelName == "Birdheim_BirdHouseSmallModel" ? 1 : 3;
            for (int i = 0; i < seats; i++)
                Child(model.transform, "BirdSeat" + i, new Vector3((i - (seats - 1) * 0.5f) * 0.4f, 1.6f, 0f), piece.layer);

            // The box the finds are left in: 0.48 wide, 0.32 deep, 0.3 high inside.
            Transform drop = Child(model.transform, "FindDrop", new Vector3(0f, 1f, 0f), piece.layer).transform;
            Box(drop, "Collider_BoxFloor", new Vector3(0f, -0.02f, 0f), new Vector3(0.56f, 0.04f, 0.4f));
            Box(drop, "Collider_BoxLeft", new Vector3(-0.26f, 0.15f, 0f), new Vector3(0.04f, 0.3f, 0.4f));
            Box(drop, "Collider_BoxRight", new Vector3(0.26f, 0.15f, 0f), new Vector3(0.04f, 0.3f, 0.4f));
            Box(drop, "Collider_BoxFront", new Vector3(0f, 0.15f, 0.18f), new Vector3(0.56f, 0.3f, 0.04f));
            Box(drop, "Collider_BoxBack", new Vector3(0f, 0.15f, -0.18f), new Vector3(0.56f, 0.3f, 0.04f));
            return true;
        }

        // The placeholder holds no loaded art, so there is nothing to let go.
        public static void Unload()
        {
        }

        private static GameObject Child(Transform parent, string name, Vector3 at, int layer)
        {
            GameObject child = new GameObject(name);
            child.layer = layer;
            child.transform.SetParent(parent, false);
            child.transform.localPosition = at;
            return child;
        }

        private static void Box(Transform drop, string name, Vector3 at, Vector3 size)
        {
            BoxCollider box = Child(drop, name, at, drop.gameObject.layer).AddComponent<BoxCollider>();
            box.size = size;
        }
    }
}
