namespace CydaLio.Views;

/// <summary>
/// Màn hình cho biết có được giữ lại khi đổi giao diện (theme) hay không.
/// </summary>
public interface IKeepOnThemeChange
{
	/// <summary>
	/// True keeps this screen instance when the theme changes; false lets it be rebuilt.
	/// </summary>
	bool KeepOnThemeChange { get; }
}
