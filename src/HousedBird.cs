using System;

namespace Birdheim
{
    internal sealed class HousedBird
    {
        public int Id;
        public long Owner;
        public string OwnerName = "";
        // the name the owner gave it, and the kind it is. Saved kinds are read back through Legacy.Name.
        public string Name = "";
        public string Species = "";
        public float Strength;
        public double StoredAt;
        public double NextFind;
        // its own seat in the nest
        public int Seat;

        // what it is travelling, held outside Write/Read
        public int Request;
        public byte[] Cargo;
        public bool Keen;
        // the gear it had on when it left, held outside Write/Read
        public byte[] Gear;

        public void Write(ZPackage p)
        {
            p.Write(Id);
            p.Write(Owner);
            p.Write(OwnerName ?? "");
            p.Write(Name ?? "");
            p.Write(Species ?? "");
            p.Write(Strength);
            p.Write(StoredAt);
            p.Write(NextFind);
            p.Write(Seat);
        }

        public static HousedBird Read(ZPackage p) => new HousedBird
        {
            Id = p.ReadInt(),
            Owner = p.ReadLong(),
            OwnerName = p.ReadString(),
            Name = p.ReadString(),
            Species = Legacy.Name(p.ReadString()),
            Strength = p.ReadSingle(),
            StoredAt = p.ReadDouble(),
            NextFind = p.ReadDouble(),
            Seat = p.ReadInt()
        };

        // trip and cargo, kept and loaded separately from the roster, so a save that predates them
        // still reads its birds.
        public void WriteExtra(ZPackage p)
        {
            p.Write(Request);
            p.Write(Cargo ?? Array.Empty<byte>());
        }

        public void ReadExtra(ZPackage p)
        {
            Request = p.ReadInt();
            var cargo = p.ReadByteArray();
            Cargo = cargo is {Length: > 0} ? cargo : null;
        }

        public bool HasExtra => Request != 0 || Cargo != null;
    }
}
