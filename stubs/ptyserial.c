/*
 * Stand-in helper, not part of the program: an LD_PRELOAD library that lets Mono's SerialPort
 * open a pseudo-terminal, such as the one stubs/stm32_bootloader.py links, as a serial line.
 * A pty cannot keep the even parity that STM32Programmer.OpenPort sets (tcsetattr gives EINVAL)
 * and has no modem lines (TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC give ENOTTY); those two
 * refusals are answered as done, and every call goes on to the real one.
 * Build: gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int tcsetattr(int fd, int actions, const struct termios *settings)
{
	static int (*real_tcsetattr)(int, int, const struct termios *);
	int result;

	if (!real_tcsetattr)
		real_tcsetattr = dlsym(RTLD_NEXT, "tcsetattr");
	result = real_tcsetattr(fd, actions, settings);
	if (result == -1 && errno == EINVAL)
		return 0;
	return result;
}

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	void *argument;
	int result;

	va_start(args, request);
	argument = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, argument);
	if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET
			|| request == TIOCMBIS || request == TIOCMBIC))
	{
		if (request == TIOCMGET)
			*(int *)argument = 0;
		return 0;
	}
	return result;
}
