namespace ClipManager.Core.Abstractions;

/// <summary>Ошибка, которую можно показать пользователю как есть.</summary>
public class UserMessageException : Exception
{
    /// <summary>
    /// The message is shown to the user as is, so it must be readable text.
    /// </summary>
    public UserMessageException(string message) : base(message) { }
}

/// <summary>Ошибка для категорий (дубликат имени, удаление последней и т.п.).</summary>
public sealed class CategoryException : UserMessageException
{
    /// <summary>
    /// Thrown for rule violations on categories such as a duplicate name.
    /// </summary>
    public CategoryException(string message) : base(message) { }
}
