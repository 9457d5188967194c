/*
 * Draws a rotating dot-matrix globe as a WPF element. A static constructor turns a packed land
 * table into unit vectors, builds great-circle route arcs and freezes shared brushes, and OnRender
 * projects all of these each frame through a Y-then-X rotation, keeping only points whose depth
 * faces the viewer. A DispatcherTimer drives OnRenderTick, which applies inertia decay or idle
 * spin to _rotY and _rotX, advances the pulse and packet phases, and requests a redraw; while
 * dragging, the mouse handlers write the same rotation fields directly. The timer runs only while
 * the control is loaded and visible and its window is not minimized: Loaded, Unloaded,
 * IsVisibleChanged and the window's StateChanged call ResumeAnimation and PauseAnimation.
 * SetUserCoordinates updates the pin properties and snaps the view so the pin sits near the front.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SpeedMonitor.Views.Controls
{
    /// <summary>
    /// Every instance reads the same static dot, route and brush tables, but keeps its own
    /// rotation, inertia, animation phases and timer.
    /// </summary>
    public class InteractiveGlobeControl : FrameworkElement
    {
        // Base-64 packed land map (latitude/longitude byte pairs of land points)
        private const string LandDataBase64 = "JDYkNyQ4JjUmNiY3KDYoNyg4KjYqNyo4KjksNiw3LDgsriyvLjYuNy44LjkurzA1MDYwNzA4MDkwozCkMLAwsTI2MjcyODI5MjoyojKkMrI0NjQ3NDg0OTQ6NDs0PDQ9NKE0ojSjNLI0szY2Njc2ODY5Njo2OzY8Nj02oDahNqI2ozakNqU2sTg3ODg4OTg6ODs4PDg9OD44PzhkOGU4ZjiUOJU4njifOKA4oTiiOKM4pDilOjc6ODo5Ojo6Ozo8Oj06Pjo/OkA6ZDplOmY6ZzpoOpQ6lTqWOpc6mDqZOpo6nTqeOp86oDqhOqI6ozqkOqU6pjw3PDg8OTw6PDs8PDw9PD48PzxAPGM8ZDxlPGY8ZzxoPGk8lDyVPJY8lzyYPJk8mjybPJw8nTyePJ88oDyhPKI8ozykPKU8pj43Pjg+OT46Pjs+PD49Pj4+Pz5APkE+Yj5jPmQ+ZT5mPmc+aD5pPmo+lD6VPpY+lz6YPpk+mj6bPpw+nT6ePp8+oD6hPqI+oz6kPqU+pkA3QDhAOUA6QDtAPEA9QD5AP0BAQEFAYkBjQGRAZUBmQGdAaEBpQGpAlECVQJZAl0CYQJlAmkCbQJxAnUCeQJ9AoEChQKJAo0CkQKVApkI3QjhCOUI6QjtCPEI9Qj5CP0JAQkFCQkJiQmNCZEJlQmZCZ0JoQmlCakJrQnBCcUKTQpRClUKWQpdCmEKZQppCm0KcQp1CnkKfQqBCoUKiQqNCpEKlRDdEOEQ5RDpEO0Q8RD1EPkQ/REBEQURCRENERERFRGJEY0RkRGVEZkRnRGhEaURqRGtEcERxRHJEk0SURJVElkSXRJhEmUSaRJtEnESdRJ5En0SgRKFEokSjRKRGN0Y4RjlGOkY7RjxGPUY+Rj9GQEZBRkJGQ0ZERkVGYUZiRmNGZEZlRmZGZ0ZoRmlGakZrRnFGckaWRpdGmEaZRppGm0acRp1GnkafRqBGoUaiRqNGpEg3SDhIOUg6SDtIPEg9SD5IP0hASEFIQkhDSERIRUhGSGBIYUhiSGNIZEhlSGZIZ0hoSGlIakhrSGxIcUhySJhImUiaSJtInEidSJ5In0igSKFIokijSLNKNUo2SjdKOEo5SjpKO0o8Sj1KPko/SkBKQUpCSkNKREpFSkZKYEphSmJKY0pkSmVKZkpnSmhKaUpqSmtKbEptSm5KcUpySplKmkqbSpxKnUqeSqFKokw0TDVMNkw3TDhMOUw6TDtMPEw9TD5MP0xATEFMQkxDTERMRUxGTGFMYkxjTGRMZUxmTGdMaExpTGpMa0xsTG1MbkxyTHNMm0ycTJ1MoU40TjVONk43TjhOOU46TjtOPE49Tj5OP05ATkFOQk5DTkRORU5GTkdOYU5iTmNOZE5lTmZOZ05oTmlOak5rTmxObU5uTp1OoVAzUDRQNVA2UDdQOFA5UDpQO1A8UD1QPlA/UEBQQVBCUENQRFBFUEZQR1BhUGJQY1BkUGVQZlBnUGhQaVBqUGtQbFBtUJZQmFCkUjNSNFI1UjZSN1I4UjlSOlI7UjxSPVI+Uj9SQFJBUkJSQ1JEUkVSRlJHUkhSYVJiUmNSZFJlUmZSZ1JoUmlSalJrUmxSbVKSUpNSn1KgUqFSo1QyVDNUNFQ1VDZUN1Q4VDlUOlQ7VDxUPVQ+VD9UQFRBVEJUQ1REVEVURlRHVEhUYVRiVGNUZFRlVGZUZ1RoVGlUalRrVGxUbVSPVKBUoVSiVKNUpVYyVjNWNFY1VjZWN1Y4VjlWOlY7VjxWPVY+Vj9WQFZBVkJWQ1ZEVkVWRlZgVmFWYlZjVmRWZVZmVmdWaFZpVmpWa1ZsVm1WjlaWVpdWnlafVqBWoVaiWDJYM1g0WDVYNlg3WDhYOVg6WDtYPFg9WD5YP1hAWEFYQlhDWF9YYFhhWGJYY1hkWGVYZlhnWGhYaVhqWGtYbFhtWG5YjViOWI9YkliTWJRYllibWJ1Yn1oyWjNaNFo1WjZaN1o4WjlaOlo7WjxaPVo+Wj9aQFpBWl9aYFphWmJaY1pkWmVaZlpnWmhaaVpqWmtabFptWm5ab1qMWo1akVqSWpNalFqWXDNcNFw1XDZcN1w4XDlcOlw7XDxcPVw+XD9cQFxfXGBcYVxiXGNcZFxlXGZcZ1xoXGlcalxrXGxcbVxuXG9ccFyMXI5cklyTXJReNF41XjZeN144XjleOl47XjxePV4+Xj9eQF5fXmBeYV5iXmNeZF5lXmZeZ15oXmleal5rXmxebV5uXm9ecF5xXotejV6QXpNelGA0YDVgNmA3YDhgOWA6YDtgPGA9YFVgVmBXYFhgWWBaYF1gXmBfYGBgYWBiYGNgZGBlYGZgZ2BoYGlgamBrYGxgbWBuYG9gcGBxYHJgjWCVYjNiNGI1YjZiN2I4YjliOmI7YjxiVGJVYlZiV2JYYlliWmJbYlxiXWJeYl9iYGJhYmJiY2JkYmViZmJnYmhiaWJqYmtibGJtYm5ib2JwYnFicmKCYoximGKZZDBkNWQ3ZDhkOWQ6ZFNkVGRVZFZkV2RYZFlkWmRbZFxkXWReZF9kYGRhZGJkY2RkZGVkZmRnZGhkaWRqZGtkbGRtZG5kb2RwZHFkcmRzZIFkj2YvZjBmNmY3ZlJmU2ZUZlVmVmZXZlhmWWZaZltmXGZdZl5mX2ZgZmFmYmZjZmRmZWZmZmdmaGZpZmpma2ZsZm1mbmZvZoBmgWaOZo9mkGaYaC1oLmgvaDBoUmhTaFRoVWhWaFdoWGhZaFpoW2hcaF1oXmhfaGBoYWhiaGNoZGhlaGZoZ2hoaGloamhraGxobWhuaHBocWiAaIFogmiMaI1ojmiPaJBqKmosai1qUmpTalRqVWpWaldqWGpZalpqW2pcal1qXmpfamBqYWpiamNqZGplamZqZ2poamlqampramxqbWpwanFqcmpzanRqf2qAaoFqgmqLaoxqjWqOao9qkGqWbCdsKGwpbCpsK2wsbC1sOWxSbFNsVGxVbFZsV2xYbFlsWmxbbFxsXWxebF9sYGxhbGJsY2xkbGVsZmxnbGhsaWxqbGtsbGxtbG9scGxxbHJsc2x0bHVsdmx/bIBsgWyCbINsimyLbIxsjWyObI9sl24mbiduKG4pbi1uLm40blJuU25UblVuVm5XblhuWW5abltuXG5dbl5uX25gbmFuYm5jbmRuZW5mbmduaG5pbmpua25sbm9ucG5xbnJuc250bnVudm5/boBugW6CboNuhG6Fboluim6LboxujW6Obo9wJnAncChwKXAwcDJwUnBTcFRwVXBWcFdwWHBZcFpwW3BccF1wXnBfcGBwYXBicGNwZHBlcGZwZ3BocGlwanBrcGxwbnBvcHBwcXBycHNwdHB1cHZwd3B9cH5wf3CAcIFwgnCDcIRwhXCGcIdwiHCJcIpwi3CMcI1wjnCPcJBwkXCSciNyJXImcidyKHIpclNyVHJVclZyV3JYcllyWnJbclxyXXJecl9yYHJhcmJyY3JkcmVyZnJncmhyaXJqcmtybnJvcnBycXJycnNydXJ2cnxyfXJ+cn9ygHKBcoJyg3KEcoVyhnKHcohyiXKKcotyjHKNco5yj3KQcpFyknKTcpR0InQkdCV0JnQndCh0KXRTdFR0VXRWdFd0WHRZdFp0W3RcdF10XnRfdGB0YXRidGN0ZHRldGZ0Z3RodGl0anRrdG10bnRvdHB0cXRydHd0eHR5dHp0e3R8dH10fnR/dIB0gXSCdIN0hHSFdIZ0h3SIdIl0inSLdIx0jXSOdI90kHSRdJJ0k3SUdJV2IXYjdiR2JXYmdid2KHYpdjF2VHZVdlZ2V3ZYdll2WnZbdlx2XXZedl92YHZhdmJ2Y3ZkdmV2ZnZndmh2aXZqdmt2bHZtdm52b3ZwdnF2cnZ0dnV2dnZ3dnh2eXZ6dnt2fHZ9dn52f3aAdoF2gnaDdoR2hXaGdod2iHaJdop2i3aMdo12jnaPdpB2kXaSdpN2lHaVdpZ4IngjeCR4JXgmeCd4KHgpeCp4K3gseC14MXhWeFd4WHhZeFp4W3hceF14XnhfeGB4YXhieGN4ZHhleGZ4Z3hoeGl4anhreGx4bXhueG94cHhxeHR4dXh2eHd4eHh5eHp4e3h8eH14fnh/eIB4gXiCeIN4hHiFeIZ4h3iIeIl4iniLeIx4jXiOeI94kHiReJJ4k3iUeJV4lnogeiF6InojeiR6JXomeid6KHopeip6K3osei16LnovejB6MXpWeld6WHpZelp6W3pcel16XnpfemB6YXpkemV6Znpsem16bnpvenB6cXpyenN6dHp1enZ6d3p4enl6enp7enx6fXp+en96gHqBeoJ6g3qEeoV6hnqHeoh6iXqKeot6jHqNeo56j3qQepF6knqTepR6lXwffCB8IXwifCN8JHwlfCZ8J3wofCl8KnwrfCx8LXwufC98MHwxfDJ8M3xXfFh8WXxafFt8XHxdfF58X3xsfG18bnxvfHB8cXxyfHN8dHx1fHZ8d3x4fHl8enx7fHx8fXx+fH98gHyBfIJ8g3yEfIV8hnyHfIh8iXyKfIt8jHyNfI58j3yQfJF8knyTfJR8lXyWfJx8nXyefh5+H34gfiF+In4jfiR+JX4mfid+KH4pfip+K34sfi1+Ln4vfjB+MX4yfjN+W35cfl1+Xn5ffmx+bX5ufm9+cH5xfnJ+c350fnV+dn53fnh+eX56fnt+fH59fn5+f36AfoF+gn6DfoR+hX6Gfod+iH6Jfop+i36Mfo1+jn6PfpB+kX6SfpN+lH6VfpZ+mn6efp9+oIAdgB6AH4AggCGAIoAjgCSAJYAmgCeAKIApgCqAK4AsgC2ALoAvgDCAMYAygDOANIBWgFeAWIBZgGGAYoBlgGaAaIBpgGqAa4BsgG2AboBvgHCAcYBygHWAdoB3gHiAeYB6gHuAfIB9gH6Af4CAgIGAgoCDgISAhYCGgIeAiICJgIqAi4CMgI2AjoCPgJCAkYCSgJOAlICVgJmAmoCgghyCHYIegh+CIIIhgiKCI4IkgiWCJoIngiiCKYIqgiuCLIItgi6CL4IwgjGCMoIzgjSCVoJXgliCWYJaglyCYoJjgmSCZYJogmmCaoJrgmyCbYJugm+CcIJxgnKCdYJ2gneCeIJ5gnqCe4J8gn2CfoJ/goCCgYKCgoOChIKFgoaCh4KIgomCioKLgoyCjYKOgo+CkIKRgpKCk4KUgpWCl4KYgpmCoIQchB2EHoQfhCCEIYQihCOEJIQlhCaEJ4QohCmEKoQrhCyELYQuhC+EMIQxhDKEM4Q0hDWENoRWhFeEWIRZhFqEW4RghGGEZIRlhGaEZ4RohG+EcIRxhHKEdYR2hHeEeIR5hHqEe4R8hH2EfoR/hICEgYSChIOEhISFhIaEh4SIhImEioSLhIyEjYSOhI+EkISRhJKEk4SUhJWEloSXhJiEmYSahJuGHIYdhh6GH4YghiGGIoYjhiSGJYYmhieGKIYphiqGK4Yshi2GLoYvhjCGMYYyhjOGNIY1hjaGN4Y5hlqGW4Zchl2GXoZghmKGY4ZkhmWGZoZnhmiGboZvhnCGcYZ0hnWGdoZ3hniGeYZ6hnuGfIZ9hn6Gf4aAhoGGgoaDhoSGhYaGhoeGiIaJhoqGi4aMho2GjoaPhpCGkYaShpOGlIaVhpaGl4aYhpmGmoabhpyGnYahhqKIHYgeiB+IIIghiCKII4gkiCWIJogniCiIKYgqiCuILIgtiC6IL4gwiDGIMogziDSINYg2iDeIOIg5iDqIPIhaiFuIXIhdiF6IX4hgiGGIYohjiGSIZYhmiGeIaIhpiGuIbYhuiG+IcIhxiHKIdYh2iHeIeIh5iHqIe4h8iH2Ifoh/iICIgYiCiIOIhIiFiIaIh4iIiImIioiLiIyIjYiOiI+IkIiRiJKIk4iUiJWIloiXiJiImYiaiJuInIidiJ6IoYilihyKHYoeih+KIIohiiKKI4okiiWKJooniiiKKYoqiiuKLIotii6KL4owijGKMoozijSKNYo2ijeKOIo9ij6KP4pYilmKWopbilyKXYpeil+KYIphimKKY4pkimWKZopnimiKaYpqimuKbIptim6Kb4pwinGKcopzinSKdYp2ineKeIp5inqKe4p8in2Kfop/ioCKgYqCioOKhIqFioaKh4qIiomKioqLioyKjYqOio+KkIqRipKKk4qUipWKloqXipiKmYqaipuKnIqdip6Kn4wbjByMHYwejB+MIIwhjCKMI4wkjCWMJownjCiMKYwqjCuMLIwtjC6ML4wwjDGMMowzjDSMNYw2jDeMOIxbjFyMXYxejF+MYIxhjGKMY4xkjGWMZoxnjGiMaYxqjGuMbIxtjG6Mb4xwjHGMcoxzjHSMdYx2jHeMeIx5jHqMe4x8jH2Mfox/jICMgYyCjIOMhIyFjIaMh4yIjImMioyLjIyMjYyOjI+MkIyRjJKMk4yUjJWMloyXjJiMmYyajJuMnIydjJ6Mn4ygjKKOGo4bjhyOHY4ejh+OII4hjiKOI44kjiWOJo4njiiOKY4qjiuOLI4tji6OL44wjjGOM440jjWONo43jjiOOY46jjuOPI49jj6OVY5WjliOWY5ajl2OXo5fjmCOYY5ijmOOZI5ljmaOZ45ojmmOao5rjmyObY5ujm+OcI5xjnKOc450jnWOdo53jniOeY56jnuOfI59jn6Of46AjoGOgo6DjoSOhY6GjoeOiI6JjoqOi46Mjo2Ojo6PjpCOkY6SjpOOlI6VjpaOl46YjpmOmo6bjpyOnY6ejp+OoI6hjqmQGJAZkBqQG5AckB2QHpAfkCCQIZAikCOQJJAlkCaQJ5AokCmQKpArkCyQLZAukC+QMJAzkDSQNZA2kDeQOJA5kDqQO5A8kD2QVZBWkFmQX5BgkGKQY5BkkGWQZpBnkGiQaZBqkGuQbJBtkG6Qb5BwkHGQcpBzkHSQdZB2kHeQeJB5kHqQe5B8kH2QfpB/kICQgZCCkIOQhJCFkIaQh5CIkImQipCLkIyQjZCOkI+QkJCRkJKQk5CUkJWQlpCXkJiQmZCakJuQnJCdkJ6QoJCokKmSCpIZkhqSG5Ickh2SHpIfkiCSIZIikiOSJJIlkiaSJ5IokimSKpIrkiySLZIukjSSNZI2kjeSOJI5kjqSO5JYkl+SYJJhkmWSZpJnkmiSaZJqkmuSbJJtkm6Sb5JwknGScpJzknSSdZJ2kneSeJJ5knqSe5J8kn2SfpJ/koCSgZKCkoOShJKFkoaSh5KIkomSipKLkoySjZKOko+SkJKRkpKSk5KUkpWSlpKXkpiSmZKakpuSnJKdkp6SqJKpkqqSq5QMlBaUGJQZlBqUG5QclB2UHpQflCCUIZQilCOUJJQllCaUJ5QolCmUKpQrlDSUNZQ2lDeUOJQ5lDqUWJRglGGUYpRnlGiUaZRqlGuUbJRtlG6Ub5RwlHGUcpRzlHSUdZR2lHeUeJR5lHqUe5R8lH2UfpR/lICUgZSClIOUhJSFlIaUh5SIlImUipSLlIyUjZSOlI+UkJSRlJKUk5SUlJWUlpSXlJiUmZSalJuUnJSdlJ6Un5SglKqUq5YHlgiWCZYKlguWDJYNlg+WEJYUlhWWFpYXlhiWGZYalhuWHJYdlh6WH5YgliGWIpYjliSWJZYmlieWKJYpliqWNJY1ljaWXZZell+WYJZhlmKWY5ZqlmuWbJZtlm6Wb5ZwlnGWcpZzlnSWdZZ2lneWeJZ5lnqWe5Z8ln2WfpZ/loCWgZaCloOWhJaFloaWh5aIlomWipaLloyWjZaOlo+WkJaRlpKWk5aUlpWWlpaXlpiWmZaalpuWnJadlp6Wn5aglqGWopajlqSWpZamlqeWq5gImAmYCpgLmAyYDZgOmA+YEJgRmBKYE5gUmBWYFpgXmBiYGZgamBuYHJgdmB6YH5ggmCGYIpgjmCSYJZgmmCeYKJgpmCqYK5gymDOYNJg1mEKYQ5hEmF2YXphfmGCYYZhimGWYZphnmGiYaZhqmGuYbJhtmG6Yb5hwmHGYcphzmHSYdZh2mHeYeJh5mHqYe5h8mH2Yfph/mICYgZiCmIOYhJiFmIaYh5iImImYipiLmIyYjZiOmI+YkJiRmJKYk5iUmJWYlpiXmJiYmZiamJuYnJidmJ6Yn5igmKGYopijmKSYpZimmKeYqJipmKqYq5itmK6Yr5iwmLGaCpoLmgyaDZoOmg+aEJoRmhKaE5oUmhWaFpoXmhiaGZoamhuaHJodmh6aH5ogmiGaIpojmiSaJZommieaKJopmiqaK5osmi2aL5owmjGaNpo3mjiaOZpBmkKaQ5pEmkWaT5pQmlGaX5pgmmGaYppjmmSaZppnmmiaaZpqmmuabJpumm+acJpxmnKac5p0mnWadpp3mniaeZp6mnuafJp9mn6af5qAmoGagpqDmoSahZqGmoeaiJqJmoqai5qMmo2ajpqPmpCakZqSmpOalJqVmpaal5qYmpmampqbmpyanZqemp+aoJqhmqKao5qkmqWappqnmqiaqZqqmquarJqtmq6ar5qwmrGaspqznAGcApwDnAScB5wInAmcCpwLnAycDZwOnA+cEJwRnBKcE5wUnBWcFpwXnBicGZwanBucHJwdnB6cH5wgnCGcIpwjnCScJZwmnCecKJwpnCqcK5wsnC2cLpwwnDWcNpw3nDicOpxBnEKcQ5xEnEWcRpxHnEicT5xQnFGcUpxhnGKcY5xknGWcZpxnnGicaZxqnGucb5xwnHGccpxznHScdZx2nHeceJx5nHqce5x8nH2cfpx/nICcgZyCnIOchJyFnIach5yInImcipyLnIycjZyOnI+ckJyRnJKck5yUnJWclpyXnJicmZyanJucnJydnJ6cn5ygnKGcopyjnKScpZymnKecqJypnKqcq5ysnK2crpyvnLCcsZyynLOeAZ4IngmeCp4LngyeDZ4Ong+eEJ4RnhKeE54UnhWeFp4XnhieGZ4anhueHJ4dnh6eH54gniWeJp4pniueLJ4tni+eMJ40njWeNp43njieOZ5AnkGeQp5DnkSeRZ5GnkeeSJ5JnmKeY55knmWeZp5nnmieaZ5qnmuebJ5tnm6ecZ5znnSedZ52nneeeJ55nnqee558nn2efp6AnoGegp6DnoSehZ6GnoeeiJ6Jnoqei56Mno2ejp6PnpCekZ6SnpOelJ6Vnpael56Ynpmemp6bnpyenZ6enp+eoJ6hnqKeo56knqWepp6nnqieqZ6qnquerJ6tnq6er56wnrGesp6zoAmgCqALoAygDaAOoA+gEKARoBKgGaAaoCCgIaAioCOgJKAloCagJ6AqoCugMKAxoDKgNKA1oDagN6A4oD+gQaBCoEOgRKBFoEagR6BIoEmgSqBLoEygTaBOoGagZ6BooHigfKB9oH6gf6CAoIGggqCDoISghaCGoIegiKCJoIqgi6CMoI2gjqCPoJCgkaCSoJOglKCVoJagl6CYoJmgmqCboJygnaCeoJ+goKChoKKgo6CkoKWgpqCnoKigqaIcoh2iH6IgoiGiIqIjoiWiKKIpoi2iLqIwojGiMqIzojSiP6JAokGiQqJDokSiRaJGokeiSKJJokqiS6JMok2iTqJ0onWifaJ+ooKihKKFooaih6KIoomiiqKLooyijaKOoo+ikKKRopKik6KUopWilqKXopiimaKaoqCioaKioqSkHKQdpB6kH6QppCukLKQ+pD+kQKRBpEKkQ6REpEWkRqRHpEikSaRKpEukTKRNpE6kT6R2pISkhqSHpIikiaSKpIukjKSNpI6kj6SQpJGkng==";
        /// <summary>
        /// Unit-sphere positions of the land dots, with x to the right, y downward on screen (north
        /// has negative y) and z toward the viewer at zero rotation; filled once by the static
        /// constructor and only read afterwards.
        /// </summary>
        private static readonly (float x, float y, float z)[] _earthDots;

        // Flight / trajectory route arcs container
        private static readonly List<List<(float x, float y, float z, float lift)>> _flightRoutes = new();

        // Cached static drawing brushes/pens
        private static readonly Brush _spaceCoreBrush;
        private static readonly Pen _rimPen;
        private static readonly Pen _graticulePen;
        /// <summary>
        /// Eight frozen brushes indexed by depth bucket, from the dimmest (index 0) for dots near
        /// the limb to fully opaque (index 7) for dots facing the viewer.
        /// </summary>
        private static readonly Brush[] _depthBrushes;
        private static readonly Pen _flightArcPen;
        private static readonly Brush _packetBrush;
        private static readonly Pen _beaconWavePen;
        private static readonly Brush _pinOuterBrush;
        private static readonly Brush _pinCoreBrush;

        /// <summary>
        /// Rotation angles in degrees: _rotY spins about the vertical axis and is never wrapped,
        /// since the trig calls accept any angle; _rotX tilts and is kept within ±60 by dragging
        /// and inertia, or within ±45 when set from coordinates.
        /// </summary>
        private float _rotY = -20.0f;
        private float _rotX = 16.0f;
        /// <summary>
        /// Per-tick angle increments in degrees, left over from the last drag move; each idle tick
        /// multiplies them by 0.93 until both fall below 0.04.
        /// </summary>
        private float _inertiaVelY = 0.0f;
        private float _inertiaVelX = 0.0f;
        private bool _isDragging = false;
        /// <summary>
        /// Holds the position from the previous move event, so each move applies only the change
        /// since then.
        /// </summary>
        private Point _lastMousePos;

        /// <summary>
        /// _pulsePhase cycles through 0 to 2π for the pin beacon; _packetProgress cycles through 0
        /// to 1 for the packets riding the route arcs.
        /// </summary>
        private float _pulsePhase = 0.0f;
        private float _packetProgress = 0.0f;

        /// <summary>
        /// OnRenderTick switches its Interval between 16 and 33 ms depending on whether the globe
        /// is moving.
        /// </summary>
        private readonly DispatcherTimer _renderTimer;

        /// <summary>
        /// All four properties are registered with AffectsRender, so setting a new value
        /// invalidates the visual without a separate call. Latitude defaults to 20 and longitude to
        /// 0.
        /// </summary>
        public static readonly DependencyProperty UserLatitudeProperty =
            DependencyProperty.Register("UserLatitude", typeof(double), typeof(InteractiveGlobeControl),
                new FrameworkPropertyMetadata(20.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty UserLongitudeProperty =
            DependencyProperty.Register("UserLongitude", typeof(double), typeof(InteractiveGlobeControl),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty LocationNameProperty =
            DependencyProperty.Register("LocationName", typeof(string), typeof(InteractiveGlobeControl),
                new FrameworkPropertyMetadata("Detecting...", FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty CountryFlagProperty =
            DependencyProperty.Register("CountryFlag", typeof(string), typeof(InteractiveGlobeControl),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// CLR wrappers over the dependency properties; bindings and styles call GetValue and
        /// SetValue directly, so logic added to these accessors would be skipped on those paths.
        /// </summary>
        public double UserLatitude
        {
            get => (double)GetValue(UserLatitudeProperty);
            set => SetValue(UserLatitudeProperty, value);
        }

        public double UserLongitude
        {
            get => (double)GetValue(UserLongitudeProperty);
            set => SetValue(UserLongitudeProperty, value);
        }

        public string LocationName
        {
            get => (string)GetValue(LocationNameProperty);
            set => SetValue(LocationNameProperty, value);
        }

        public string CountryFlag
        {
            get => (string)GetValue(CountryFlagProperty);
            set => SetValue(CountryFlagProperty, value);
        }

        // Enables the idle auto-rotation of the globe
        public bool IsAutoRotating { get; set; } = true;

        /// <summary>
        /// Runs once before the type is first used, building the tables that every instance reads
        /// from OnRender.
        /// </summary>
        static InteractiveGlobeControl()
        {
            // Decode packed land map
            byte[] bytes = Convert.FromBase64String(LandDataBase64);
            // Each point takes two bytes; the integer division drops an odd trailing byte.
            int count = bytes.Length / 2;
            _earthDots = new (float x, float y, float z)[count];
            for (int i = 0; i < count; i++)
            {
                // The first byte minus 90 is latitude in whole degrees, and the second byte
                // doubled minus 180 is longitude in 2-degree steps; for example, the pair (135,
                // 45) gives latitude 45 and longitude -90.
                float lat = (bytes[i * 2] - 90) * (float)(Math.PI / 180.0);
                float lon = (bytes[i * 2 + 1] * 2 - 180) * (float)(Math.PI / 180.0);
                
                float cosLat = MathF.Cos(lat);
                float x = cosLat * MathF.Sin(lon);
                // Latitude is negated into y because screen y grows downward, which puts north at
                // the top; longitude 0 on the equator maps to (0, 0, 1), straight at the viewer
                // before rotation.
                float y = -MathF.Sin(lat);
                float z = cosLat * MathF.Cos(lon);
                _earthDots[i] = (x, y, z);
            }

            // Initialize route arcs between major cities
            var cityCoords = new (float lat, float lon)[]
            {
                (51.5f, -0.1f),    // London
                (40.7f, -74.0f),   // New York
                (50.1f, 8.6f),     // Frankfurt
                (22.57f, 88.36f),  // Kolkata
                (1.35f, 103.8f),   // Singapore
                (35.68f, 139.76f), // Tokyo
                (-33.86f, 151.2f), // Sydney
                (37.77f, -122.4f)  // San Francisco
            };

            // Index pairs into cityCoords; each pair becomes one route, giving eight routes whose
            // list order sets the packet stagger in DrawFlightArcs.
            var connections = new (int a, int b)[]
            {
                (1, 0), // NY <-> London
                (0, 2), // London <-> Frankfurt
                (2, 3), // Frankfurt <-> Kolkata
                (3, 4), // Kolkata <-> Singapore
                (4, 5), // Singapore <-> Tokyo
                (5, 6), // Tokyo <-> Sydney
                (1, 7), // NY <-> San Francisco
                (7, 5)  // San Francisco <-> Tokyo
            };

            foreach (var (a, b) in connections)
            {
                var c1 = cityCoords[a];
                var c2 = cityCoords[b];

                // Degrees become radians and then unit vectors through the same formula as the
                // land dots, so the routes line up with the map.
                float lat1 = c1.lat * (float)(Math.PI / 180.0);
                float lon1 = c1.lon * (float)(Math.PI / 180.0);
                float lat2 = c2.lat * (float)(Math.PI / 180.0);
                float lon2 = c2.lon * (float)(Math.PI / 180.0);

                // Unit cartesian vectors
                float x1 = MathF.Cos(lat1) * MathF.Sin(lon1);
                float y1 = -MathF.Sin(lat1);
                float z1 = MathF.Cos(lat1) * MathF.Cos(lon1);

                float x2 = MathF.Cos(lat2) * MathF.Sin(lon2);
                float y2 = -MathF.Sin(lat2);
                float z2 = MathF.Cos(lat2) * MathF.Cos(lon2);

                // Each route gets 25 samples, t from 0 to 1 in steps of 1/24, and DrawFlightArcs
                // picks the packet position by indexing into them.
                int segmentsCount = 24;
                var arcPoints = new List<(float x, float y, float z, float lift)>();

                for (int s = 0; s <= segmentsCount; s++)
                {
                    float t = (float)s / segmentsCount;
                    
                    // Lerping the two unit vectors and then normalizing puts every sample on the
                    // great circle between the endpoints, with samples spaced slightly wider near
                    // the middle than near the ends.
                    float cx = x1 + t * (x2 - x1);
                    float cy = y1 + t * (y2 - y1);
                    float cz = z1 + t * (z2 - z1);

                    float mag = MathF.Sqrt(cx * cx + cy * cy + cz * cz);
                    // The guard skips normalization only when the lerped point lies near the
                    // center, which happens for nearly opposite endpoints at t = 0.5; that sample
                    // then stays unnormalized.
                    if (mag > 0.0001f)
                    {
                        cx /= mag;
                        cy /= mag;
                        cz /= mag;
                    }

                    // Vertical lift of the arc (max at midpoint path at t=0.5)
                    float lift = 1.0f + 0.16f * MathF.Sin(t * MathF.PI);
                    // Lift scales the drawing radius, so the endpoints sit on the surface (1.0)
                    // and the midpoint rises to 1.16 R; depth tests still use the unlifted unit
                    // vector.
                    arcPoints.Add((cx, cy, cz, lift));
                }
                _flightRoutes.Add(arcPoints);
            }

            // Initialize cached WPF rendering brushes and pens
            var bgBrush = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.35, 0.3),
                Center = new Point(0.5, 0.5),
                RadiusX = 0.56,
                RadiusY = 0.56
            };
            // The gradient runs from bright blue at the offset highlight toward the upper left to
            // dark navy at the edge. Freezing makes it immutable, so all instances can share it.
            bgBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 115, 235), 0.0));
            bgBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 56, 165), 0.6));
            bgBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 24, 90), 1.0));
            bgBrush.Freeze();
            _spaceCoreBrush = bgBrush;

            _rimPen = new Pen(new SolidColorBrush(Color.FromArgb(240, 56, 189, 248)), 1.6);
            _rimPen.Freeze();

            // Dashes are 2 on and 4 off in units of the pen thickness, and the low alpha keeps the
            // grid lines dim under the land dots.
            _graticulePen = new Pen(new SolidColorBrush(Color.FromArgb(80, 56, 189, 248)), 0.95) { DashStyle = new DashStyle(new double[] { 2, 4 }, 0) };
            _graticulePen.Freeze();

            _depthBrushes = new Brush[8];
            for (int i = 0; i < 8; i++)
            {
                // depthNorm runs from 0 to 1 over the eight entries, so index 0 is alpha 110 with
                // color (34, 211, 238) and index 7 is alpha 255 with (54, 251, 255); every value
                // stays within 0..255, so the byte casts don't wrap.
                float depthNorm = i / 7.0f;
                byte alpha = (byte)(110 + 145 * depthNorm);
                byte r = (byte)(34 + 20 * depthNorm);
                byte g = (byte)(211 + 40 * depthNorm);
                byte b = (byte)(238 + 17 * depthNorm);

                var brush = new SolidColorBrush(Color.FromArgb(alpha, r, g, b));
                brush.Freeze();
                _depthBrushes[i] = brush;
            }

            _flightArcPen = new Pen(new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)), 1.3) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
            _flightArcPen.Freeze();

            _packetBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            _packetBrush.Freeze();

            _beaconWavePen = new Pen(new SolidColorBrush(Color.FromArgb(220, 0, 229, 255)), 1.5);
            _beaconWavePen.Freeze();

            _pinOuterBrush = new SolidColorBrush(Color.FromArgb(140, 0, 132, 255));
            _pinOuterBrush.Freeze();

            _pinCoreBrush = new SolidColorBrush(Color.FromRgb(0, 132, 255));
            _pinCoreBrush.Freeze();
        }

        public InteractiveGlobeControl()
        {
            // The aura rings reach 24 units past the globe radius, which can be more than the
            // margin inside the element, so clipping stays off to let them draw beyond the bounds.
            ClipToBounds = false;
            Cursor = Cursors.Hand;

            // Shared background tick dispatcher
            _renderTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(33) };
            // Background priority places ticks behind input and layout work on the dispatcher; the
            // 33 ms starting interval matches the idle rate that OnRenderTick chooses.
            _renderTimer.Tick += (s, e) => OnRenderTick();

            Loaded += (s, e) =>
            {
                // On mount / visibility, register parent host window and start active loop
                _parentWindow = Window.GetWindow(this);
                if (_parentWindow != null)
                {
                    // Unsubscribing first keeps a single handler attached if Loaded fires again
                    // with the same window.
                    _parentWindow.StateChanged -= OnParentWindowStateChanged;
                    _parentWindow.StateChanged += OnParentWindowStateChanged;
                }

                // With no host window, the null-conditional comparison yields true, so the
                // animation still starts whenever the control is visible.
                if (IsVisible && _parentWindow?.WindowState != WindowState.Minimized)
                {
                    ResumeAnimation();
                }
            };

            Unloaded += (s, e) =>
            {
                // Detaching means the window no longer holds a reference to this control through
                // the handler after unload; the timer is then stopped.
                if (_parentWindow != null)
                {
                    _parentWindow.StateChanged -= OnParentWindowStateChanged;
                    _parentWindow = null;
                }
                // On unmount / dismount, suspend dispatcher to save CPU cycles
                PauseAnimation();
            };

            // Stops the timer whenever the control is hidden and restarts it when it is shown,
            // unless the window is minimized.
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible && _parentWindow?.WindowState != WindowState.Minimized)
                {
                    ResumeAnimation();
                }
                else
                {
                    PauseAnimation();
                }
            };
        }

        private Window _parentWindow;

        /// <summary>
        /// Minimizing stops the timer; restoring restarts it only if the control is visible, and
        /// ResumeAnimation checks both conditions again.
        /// </summary>
        private void OnParentWindowStateChanged(object sender, EventArgs e)
        {
            if (_parentWindow?.WindowState == WindowState.Minimized)
            {
                PauseAnimation();
            }
            else if (IsVisible)
            {
                ResumeAnimation();
            }
        }

        public void PauseAnimation()
        {
            _renderTimer?.Stop();
        }

        public void ResumeAnimation()
        {
            // Both conditions are checked here as well, so callers of this public method get the
            // same rules as the event handlers; the IsEnabled test avoids calling Start on a timer
            // that is already running.
            if (IsVisible && _parentWindow?.WindowState != WindowState.Minimized)
            {
                if (_renderTimer != null && !_renderTimer.IsEnabled)
                {
                    _renderTimer.Start();
                }
            }
        }

        /// <summary>
        /// Sets the pin and label properties, upper-cases the country code (null or empty becomes
        /// an empty string) and jumps the rotation straight to the target with no animation; the
        /// inertia velocities are not reset.
        /// </summary>
        public void SetUserCoordinates(double lat, double lon, string locationName, string countryCode = "")
        {
            UserLatitude = lat;
            UserLongitude = lon;
            LocationName = locationName;
            CountryFlag = !string.IsNullOrEmpty(countryCode) ? countryCode.ToUpperInvariant() : "";

            // Reorient globe primary focus towards target coordinates
            float targetRotY = (float)-lon + 12.0f;
            // Tilt is scaled to 0.65 of the latitude and clamped to ±45 degrees. For example,
            // latitude 60 gives 39 degrees of tilt and latitude 80 is capped at 45. This is
            // tighter than the ±60 degree drag limit. The sign is negated because a positive
            // tilt turns the southern hemisphere toward the viewer.
            float targetRotX = -(float)lat * 0.65f;

            // _rotY becomes 12 minus the longitude, which turns the pin 12 degrees past the front
            // meridian, so at the equator it lands about 0.21 R right of center; longitude 88
            // gives _rotY of -76.
            _rotY = targetRotY;
            _rotX = Math.Clamp(targetRotX, -45f, 45f);
            
            // The property setters invalidate only when a value actually changes, so this call is
            // what redraws with the new orientation when the same coordinates are set again.
            InvalidateVisual();
        }

        /// <summary>
        /// Performs one animation step per timer tick and ends by requesting a redraw.
        /// </summary>
        private void OnRenderTick()
        {
            // Auto-sleep when hidden or minimized in taskbar
            if (!IsVisible || _parentWindow?.WindowState == WindowState.Minimized)
            {
                // Returning early freezes all animation state; the visibility and window-state
                // handlers are what stop the timer itself.
                return;
            }

            // High framerate (60fps) during user dragging or active inertia; 30fps during idle spins
            var requiredInterval = (_isDragging || MathF.Abs(_inertiaVelY) > 0.04f || MathF.Abs(_inertiaVelX) > 0.04f)
                ? TimeSpan.FromMilliseconds(16) 
                : TimeSpan.FromMilliseconds(33);
            
            // The interval is assigned only when it differs, so the timer is not touched on every
            // tick.
            if (_renderTimer.Interval != requiredInterval)
            {
                _renderTimer.Interval = requiredInterval;
            }

            // While dragging, the mouse handlers own the rotation, so the tick leaves it alone.
            if (!_isDragging)
            {
                // Inertia decay
                _inertiaVelY *= 0.93f;
                _inertiaVelX *= 0.93f;

                // Decay happens before the threshold test, so a release velocity of 1.8 degrees
                // per tick (a 10-pixel final move) needs 53 ticks to drop below 0.04; until then
                // both axes keep moving, even if only one is still above the threshold.
                if (Math.Abs(_inertiaVelY) < 0.04f && Math.Abs(_inertiaVelX) < 0.04f)
                {
                    if (IsAutoRotating)
                    {
                        // At 0.22 degrees per tick and the nominal 33 ms interval, a full turn
                        // takes about 1,640 ticks, roughly 54 seconds.
                        _rotY += 0.22f; // Idle Earth rotation
                    }
                }
                else
                {
                    _rotY += _inertiaVelY;
                    _rotX += _inertiaVelX;
                    _rotX = Math.Clamp(_rotX, -60f, 60f);
                }
            }

            // Pulse animations update
            _pulsePhase += 0.065f;
            // Phases advance per tick rather than per elapsed time, so the beacon and packets run
            // about twice as fast at the 16 ms rate; 0.065 per tick gives about 97 ticks per
            // beacon cycle.
            if (_pulsePhase > MathF.PI * 2)
                _pulsePhase -= MathF.PI * 2;

            // The modulo keeps progress in 0..1; at 0.014 per tick, a packet crosses its route in
            // about 72 ticks.
            _packetProgress = (_packetProgress + 0.014f) % 1.0f;

            InvalidateVisual();
        }

        /// <summary>
        /// Grabbing zeroes the inertia so the globe stops under the cursor. Capturing the mouse
        /// keeps move and up events arriving after the pointer leaves the control, and marking the
        /// event handled stops it from bubbling further.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _isDragging = true;
            _lastMousePos = e.GetPosition(this);
            _inertiaVelY = 0f;
            _inertiaVelX = 0f;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_isDragging)
            {
                var pos = e.GetPosition(this);
                var delta = pos - _lastMousePos;
                _lastMousePos = pos;

                // At 0.42 degrees per pixel, a 10-pixel drag to the right adds 4.2 to _rotY.
                // Dragging down lowers _rotX, which under the sign convention in
                // SetUserCoordinates turns the northern hemisphere toward the viewer; the ±60
                // clamp then applies.
                _rotY += (float)delta.X * 0.42f;
                _rotX -= (float)delta.Y * 0.42f;
                _rotX = Math.Clamp(_rotX, -60f, 60f);

                // Velocity comes from the latest move alone and is not accumulated, so release
                // inertia reflects only the last mouse step; 10 pixels gives 1.8 degrees per tick.
                _inertiaVelY = (float)delta.X * 0.18f;
                _inertiaVelX = -(float)delta.Y * 0.18f;

                // Redrawing here rather than on the next tick lets the globe follow the pointer at
                // input rate.
                InvalidateVisual();
                e.Handled = true;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_isDragging)
            {
                _isDragging = false;
                // Releasing capture also triggers OnLostMouseCapture, which clears the same flag,
                // so both paths agree.
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture taken away mid-drag, for example by switching windows, brings no button-up,
            // so the drag ends here.
            _isDragging = false;
        }

        /// <summary>
        /// Layers are drawn back to front, so the dots, arcs and pin cover the disc and grid
        /// beneath them.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            double w = ActualWidth;
            double h = ActualHeight;
            if (w < 40 || h < 40) return;

            float cx = (float)(w * 0.5);
            float cy = (float)(h * 0.5);
            // R is 82% of half the smaller side, so the R < 30 test hides the globe until both
            // sides are at least about 73.2 units, a stricter limit than the 40-unit check above.
            float R = MathF.Min((float)w * 0.5f, (float)h * 0.5f) * 0.82f;
            if (R < 30) return;

            // The sines and cosines of the rotation are computed once here and passed to each Draw
            // helper, so every layer uses the same projection.
            float radY = _rotY * (float)(Math.PI / 180.0);
            float radX = _rotX * (float)(Math.PI / 180.0);
            float cosY = MathF.Cos(radY);
            float sinY = MathF.Sin(radY);
            float cosX = MathF.Cos(radX);
            float sinX = MathF.Sin(radX);

            // Outer glow aura rings
            for (int i = 6; i >= 1; i--)
            {
                // Rings step outward by 4 units each and are drawn from the outermost (i = 6,
                // alpha 5) inward to the innermost (i = 1, alpha 30), so they brighten toward the
                // globe edge.
                float glowR = R + i * 4.0f;
                byte alpha = (byte)(30 * (1 - (i - 1) / 6.0f));
                var auraPen = new Pen(new SolidColorBrush(Color.FromArgb(alpha, 0, 180, 255)), 2.2);
                dc.DrawEllipse(null, auraPen, new Point(cx, cy), glowR, glowR);
            }

            // Core space body fill utilizing cached radial gradient and edge pens
            dc.DrawEllipse(_spaceCoreBrush, _rimPen, new Point(cx, cy), R, R);

            // Render Dynamic Graticules (utilizing cached dashed path pen)
            DrawGraticules(dc, cx, cy, R, cosY, sinY, cosX, sinX);

            // Render front-facing continental map points
            int N = _earthDots.Length;

            for (int i = 0; i < N; i++)
            {
                var (bx, by, bz) = _earthDots[i];
                
                // Project Y rotation
                float rx = bx * cosY + bz * sinY;
                float rz = -bx * sinY + bz * cosY;
                
                // Project X rotation
                float ry = by * cosX - rz * sinX;
                // Rotates about Y by _rotY and then about X by _rotX; the rotated z, called depth
                // here, is 1 for a point facing the viewer and negative on the far side, and only
                // x and the rotated y reach the screen, an orthographic projection.
                float depth = by * sinX + rz * cosX;

                // The small positive threshold drops dots on the far side and those within a
                // sliver of the limb.
                if (depth > 0.015f)
                {
                    float screenX = cx + rx * R;
                    float screenY = cy + ry * R;

                    // Depth maps to a bucket and a radius: depth 0.5 gives bucket (int)3.995 = 3
                    // and radius 1.075, while depth 1 gives bucket 7 and radius 1.3, so nearer
                    // dots are brighter and larger.
                    float d = Math.Clamp(depth, 0f, 1f);
                    int depthBucket = Math.Clamp((int)(d * 7.99f), 0, 7);
                    float radius = 0.85f + d * 0.45f;

                    dc.DrawEllipse(_depthBrushes[depthBucket], null, new Point(screenX, screenY), radius, radius);
                }
            }

            // Render active traffic link arcs and packets (utilizing cached dashed path pen)
            DrawFlightArcs(dc, cx, cy, R, cosY, sinY, cosX, sinX);

            // Render pinned geolocation hub marker at user coordinates (utilizing cached semi-transparent and solid brushes)
            DrawUserPin(dc, cx, cy, R, cosY, sinY, cosX, sinX);
        }

        /// <summary>
        /// Draws seven latitude circles (every 20 degrees from -60 to 60) and twelve meridians
        /// (every 30 degrees) as short dashed segments between sampled points, using the same
        /// rotation as the land dots.
        /// </summary>
        private void DrawGraticules(DrawingContext dc, float cx, float cy, float R, float cosY, float sinY, float cosX, float sinX)
        {
            // Tropic/Polar Latitude loops utilizing shared graticule pen
            float[] latCircles = { -60f, -40f, -20f, 0f, 20f, 40f, 60f };
            foreach (float latDeg in latCircles)
            {
                float latRad = latDeg * (float)(Math.PI / 180.0);
                float sinLat = MathF.Sin(latRad);
                float cosLat = MathF.Cos(latRad);
                float by = -sinLat;

                Point? lastP = null;
                // Sampling every 8 degrees up to and including 360 closes each circle, since 360
                // is a multiple of 8.
                for (int lonDeg = 0; lonDeg <= 360; lonDeg += 8)
                {
                    float lonRad = lonDeg * (float)(Math.PI / 180.0);
                    float bx = cosLat * MathF.Sin(lonRad);
                    float bz = cosLat * MathF.Cos(lonRad);

                    float rx = bx * cosY + bz * sinY;
                    float rz = -bx * sinY + bz * cosY;
                    float ry = by * cosX - rz * sinX;
                    float depth = by * sinX + rz * cosX;

                    if (depth > 0.03f)
                    {
                        Point p = new Point(cx + rx * R, cy + ry * R);
                        if (lastP != null)
                        {
                            dc.DrawLine(_graticulePen, (Point)lastP, p);
                        }
                        lastP = p;
                    }
                    else
                    {
                        // Clearing lastP when a sample falls behind the 0.03 depth limit breaks
                        // the line, so no segment is drawn across the hidden side between the last
                        // visible point and the next one.
                        lastP = null;
                    }
                }
            }

            // Meridian Lines
            for (int lon = 0; lon < 360; lon += 30)
            {
                float lonRad = lon * (float)(Math.PI / 180.0);
                Point? lastP = null;
                // Meridians run pole to pole in 6-degree steps, 31 samples each, with the same
                // visibility break as the circles.
                for (int latDeg = -90; latDeg <= 90; latDeg += 6)
                {
                    float latRad = latDeg * (float)(Math.PI / 180.0);
                    float cosLat = MathF.Cos(latRad);
                    float cosLon = MathF.Cos(lonRad);
                    float sinLat = MathF.Sin(latRad);
                    float sinLon = MathF.Sin(lonRad);

                    float bx = cosLat * sinLon;
                    float by = -sinLat;
                    float bz = cosLat * cosLon;

                    float rx = bx * cosY + bz * sinY;
                    float rz = -bx * sinY + bz * cosY;
                    float ry = by * cosX - rz * sinX;
                    float depth = by * sinX + rz * cosX;

                    if (depth > 0.03f)
                    {
                        Point p = new Point(cx + rx * R, cy + ry * R);
                        if (lastP != null)
                        {
                            dc.DrawLine(_graticulePen, (Point)lastP, p);
                        }
                        lastP = p;
                    }
                    else
                    {
                        lastP = null;
                    }
                }
            }
        }

        /// <summary>
        /// Draws each route as dashed segments at its lifted radius, plus one packet dot per route
        /// at the sample chosen from the shared progress.
        /// </summary>
        private void DrawFlightArcs(DrawingContext dc, float cx, float cy, float R, float cosY, float sinY, float cosX, float sinX)
        {
            for (int routeIdx = 0; routeIdx < _flightRoutes.Count; routeIdx++)
            {
                var route = _flightRoutes[routeIdx];
                Point? lastP = null;

                // Stagger packet progress along route indices
                float localProgress = (_packetProgress + routeIdx * 0.16f) % 1.0f;
                // Routes are offset by 0.16 each, and the progress becomes a sample index; with
                // _packetProgress at 0.5, route 2 gets 0.82, and 0.82 × 24 = 19.68, so sample 19
                // carries the packet.
                int activeSegment = (int)(localProgress * (route.Count - 1));

                for (int i = 0; i < route.Count; i++)
                {
                    var (x, y, z, lift) = route[i];

                    float rx = x * cosY + z * sinY;
                    float rz = -x * sinY + z * cosY;
                    float ry = y * cosX - rz * sinX;
                    float depth = y * sinX + rz * cosX;

                    // The -0.05 limit lets arcs run slightly past the limb, while packets need
                    // depth above 0.1, so they disappear before reaching the edge.
                    if (depth > -0.05f)
                    {
                        // Scaling x and y by R times the lift raises the arc off the surface in
                        // screen space; the depth above still comes from the unit vector.
                        float r = R * lift;
                        Point p = new Point(cx + rx * r, cy + ry * r);

                        if (lastP != null)
                        {
                            dc.DrawLine(_flightArcPen, (Point)lastP, p);
                        }
                        lastP = p;

                        if (i == activeSegment && depth > 0.1f)
                        {
                            dc.DrawEllipse(_packetBrush, null, p, 3.4, 3.4);
                        }
                    }
                    else
                    {
                        lastP = null;
                    }
                }
            }
        }

        /// <summary>
        /// Projects UserLatitude and UserLongitude with the same formulas as the land dots and
        /// draws a pulsing ring plus three concentric discs at that screen point.
        /// </summary>
        private void DrawUserPin(DrawingContext dc, float cx, float cy, float R, float cosY, float sinY, float cosX, float sinX)
        {
            float latRad = (float)UserLatitude * (float)(Math.PI / 180.0);
            float lonRad = (float)UserLongitude * (float)(Math.PI / 180.0);

            float cosLat = MathF.Cos(latRad);
            float bx = cosLat * MathF.Sin(lonRad);
            float by = -MathF.Sin(latRad);
            float bz = cosLat * MathF.Cos(lonRad);

            float rx = bx * cosY + bz * sinY;
            float rz = -bx * sinY + bz * cosY;
            float ry = by * cosX - rz * sinX;
            float depth = by * sinX + rz * cosX;

            // The -0.1 limit keeps the pin drawn a little past the limb, further than any other
            // layer.
            if (depth > -0.1f)
            {
                float screenX = cx + rx * R;
                float screenY = cy + ry * R;

                // Pulsating beacon ring with fading alpha
                float pulseNorm = (MathF.Sin(_pulsePhase) + 1.0f) * 0.5f;
                // pulseNorm runs from 0 to 1 with the phase: at 0 the ring has radius 5 and alpha
                // 210, and at 1 it reaches radius 21 with alpha 0, so it fades as it grows.
                float pulseRadius = 5.0f + 16.0f * pulseNorm;
                byte pulseAlpha = (byte)(210 * (1.0f - pulseNorm));

                var beaconPen = new Pen(new SolidColorBrush(Color.FromArgb(pulseAlpha, 0, 229, 255)), 1.4);
                dc.DrawEllipse(null, beaconPen, new Point(screenX, screenY), pulseRadius, pulseRadius);

                // Pin Hub (using cached brushes)
                dc.DrawEllipse(_pinOuterBrush, null, new Point(screenX, screenY), 8.0, 8.0);
                // The 8-unit halo is drawn first, then the 4-unit core and the 1.8-unit white
                // center on top, so each smaller disc stays visible.
                dc.DrawEllipse(_pinCoreBrush, null, new Point(screenX, screenY), 4.0, 4.0);
                dc.DrawEllipse(Brushes.White, null, new Point(screenX, screenY), 1.8, 1.8);
            }
        }
    }
}
