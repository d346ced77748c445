using Godot;

// Une image de chargement par zone (assets/ui/loading/<nom>.jpg) ; absente,
// on retombe sur celle de la connexion.
public static class LoadingImages
{
    public static string PathOf(string id) => id switch
    {
        "login" => "res://assets/ui/login/background.jpg",
        "kingdoms" => "res://assets/ui/kingdoms/map.jpg",
        _ => $"res://assets/ui/loading/{id}.jpg"
    };

    public static Texture2D Load(string id)
    {
        string path = PathOf(id);
        // A zone with no image of its own uses the login background.
        if (!ResourceLoader.Exists(path)) path = PathOf("login");
        return GD.Load<Texture2D>(path);
    }
}
