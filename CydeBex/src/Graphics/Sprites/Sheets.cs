namespace CydeBex.Graphics.Sprites
{
    // The sprite sheets the game draws from: texture and frame size (the frame numbers run row by row).
    // The textures in Content are one-colour placeholders, sized to hold every frame number the game uses.

    /// <summary>Off-screen arrows: 0 and 1 for a dog, 2 and 3 for the target.</summary>
    public class Arrows : SpriteSheet<Arrows>
    {
        public Arrows()
            : base("Sprites/pijltjes", 128, 128)
        {
        }
    }

    public class Circle : SpriteSheet<Circle>
    {
        public Circle()
            : base("Sprites/circle", 64, 64)
        {
        }
    }

    /// <summary>11: flock blob and meteor glow; 17: crater.</summary>
    public class Circles : SpriteSheet<Circles>
    {
        public Circles()
            : base("Sprites/circles", 32, 32)
        {
        }
    }

    /// <summary>Sheep: head 3k, body 1 + 3k, tail 2 + 3k for k in 0..4.</summary>
    public class Creatures : SpriteSheet<Creatures>
    {
        public Creatures()
            : base("Sprites/creatures", 24, 24)
        {
        }
    }

    /// <summary>Dogs, one column a power: body 1-5, base 7-11, controlled ring 13-17.</summary>
    public class Creatures2 : SpriteSheet<Creatures2>
    {
        public Creatures2()
            : base("Sprites/creatures2", 32, 32)
        {
        }
    }

    /// <summary>Wolves 72-75 and the powers' effects 79, 86, 87, 98.</summary>
    public class Creatures3 : SpriteSheet<Creatures3>
    {
        public Creatures3()
            : base("Sprites/creatures3", 24, 24)
        {
        }
    }

    public class Goal : SpriteSheet<Goal>
    {
        public Goal()
            : base("Sprites/goal", 512, 512)
        {
        }
    }

    /// <summary>Ground decorations 36-47.</summary>
    public class Landscape64 : SpriteSheet<Landscape64>
    {
        public Landscape64()
            : base("Sprites/background", 16, 16)
        {
        }
    }

    /// <summary>Rocks and meteors: body 2k, top 2k + 1 for k in 0..2.</summary>
    public class Landscape128 : SpriteSheet<Landscape128>
    {
        public Landscape128()
            : base("Sprites/background", 64, 64)
        {
        }
    }

    public class Particle : SpriteSheet<Particle>
    {
        public Particle()
            : base("Sprites/particle", 16, 16)
        {
        }
    }

    public class Rect : SpriteSheet<Rect>
    {
        public Rect()
            : base("Sprites/rect", 4, 4)
        {
        }
    }

    public class Water : SpriteSheet<Water>
    {
        public Water()
            : base("Sprites/water", 32, 32)
        {
        }
    }
}
