/* Sustituto de los reproductores de radio reproductorex.exe y reproductork.exe: un programa nativo que no hace nada y sigue en ejecución hasta que lo matan. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
